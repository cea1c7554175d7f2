using System.Collections.Generic;

namespace Telerik.Lanverel.Personalization
{
    /// <summary>
    /// Personalization Test Mode Context interface
    /// </summary>
    public interface IPersonalizationTestContext
    {
        /// <summary>
        /// Keys names and value used for Test Mode purposes
        /// </summary>
        /// <param name="property">Used for the test context to obtain relevant information in HttpContext</param>
        string this[string property] { get; set; }

        /// <summary>
        /// Visit duration used for Test Mode purposes
        /// </summary>
        string VisitDuration { get; set; }

        /// <summary>
        /// DeviceType to be used in personalization rule logic
        /// </summary>
        string DeviceType { get; set; }

        /// <summary>
        /// Visit DurationUnit to be used in personalization rule logic
        /// </summary>
        string VisitDurationUnit { get; set; }

        /// <summary>
        /// Visit Duration Period to be used in personalization rule logic
        /// </summary>
        string VisitDurationPeriod { get; set; }

        /// <summary>
        /// Checks whether the context contains a value for the specified property
        /// </summary>
        bool Contains(string property);

        /// <summary>
        /// LandingUrl to be used in personalization rule logic
        /// </summary>
        string LandingUrl { get; set; }

        /// <summary>
        /// IP Address to be used in personalization rule logic
        /// </summary>
        string IPAddress { get; set; }

        /// <summary>
        /// SelectedSegments to be used in personalization rule logic
        /// </summary>
        List<System.Guid> SelectedSegmentsIds { get; set; }

        /// <summary>
        /// Flag for Test Mode
        /// </summary>
        bool IsInTestMode { get; set; }

        /// <summary>
        /// Referral Url to be used in personalization rule logic
        /// </summary>
        string ReferralUrl { get; set; }

        /// <summary>
        /// Search keywords used for test mode purposes
        /// </summary>
        string SearchKeywords { get; set; }

        /// <summary>
        /// Location used for test mode purposes
        /// </summary>
        string Location { get; set; }

        /// <summary>
        /// Profile type to be used in personalization rule logic
        /// </summary>
        string ProfileType { get; set; }

        /// <summary>
        /// Property to specify the profile fields
        /// </summary>
        string ProfileFields { get; set; }

        /// <summary>
        /// Test time of day hour
        /// </summary>
        int TimeOfDayHour { get; set; }

        /// <summary>
        /// Test time of day minute
        /// </summary>
        int TimeOfDayMinute { get; set; }

        /// <summary>
        /// Gets or sets the id's of the purchased products, serialized and seperated by comma(PurchasedProducts,)
        /// </summary>
        string PurchasedProducts { get; set; }

        /// <summary>
        /// Gets or sets the test price
        /// </summary>
        decimal? TestPrice { get; set; }

        /// <summary>
        /// Gets or sets the department taxonomy ids of the purchased products, seperated by comma(PurchasesDepartments,)
        /// </summary>
        string PurchasesDepartments { get; set; }

        /// <summary>
        /// Gets or sets the tag taxonomy ids of the purchased products, seperated by comma(PurchasesTags,)
        /// </summary>
        string PurchasesTags { get; set; }

        /// <summary>
        /// Gets or sets the product's type taxonomy ids of the purchased products, seperated by comma(PurchasesProductTypes,)
        /// </summary>
        string PurchasesProductTypes { get; set; }

        /// <summary>
        /// Gets or sets the id of the last visited page.
        /// </summary>
        string VisitedPageId { get; set; }

        /// <summary>
        /// Gets or sets the provider of the last visited page.
        /// </summary>
        string VisitedPageProvider { get; set; }

        /// <summary>
        /// Gets or sets the URL of the last visited page.
        /// </summary>
        string VisitedPageUrl { get; set; }

        /// <summary>
        /// Gets or sets the user's roles.
        /// </summary>
        string Roles { get; set; }

        /// <summary>
        /// Gets or sets the QueryString Name.
        /// </summary>
        string QueryStringName { get; set; }

        /// <summary>
        /// Gets or sets the QueryString Value.
        /// </summary>
        string QueryStringValue { get; set; }
    }
}
