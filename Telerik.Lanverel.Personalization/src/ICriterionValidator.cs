using System;

namespace Telerik.Lanverel.Personalization
{
    /// <summary>
    /// Criterion validator interface contract. Should be used with externally provided criteria which are not compatible with Lanverel implementation.
    /// </summary>
    public interface ICriterionValidator
    {
        /// <summary>
        /// Validate if settings input from the user in the backend is valid. Return back a validation result to the user in case of invalid settings.
        /// </summary>
        /// <param name="settings">Criterion settings as string, which is defined by filter UI and stored in the page definitions as string</param>
        /// <param name="criterionDisplayName">Display name for the criterion. Used for some error reporting. Defined is the criterion settings object, created by the UI filter.</param>
        /// <returns>Criterion validation result, which has information if the settings are valid and an error message should be displayed to the user.</returns>
        CriterionValidationResult Validate(string settings, string criterionDisplayName);

        /// <summary>
        /// Criterion is marked als available or not. Criterion should implement logic to check if the criterion is active. Example, the geolocation criterion is disabled in the lanverel.
        /// </summary>
        /// <returns>Boolean value (true or false) if a criterion is available or not</returns>
        bool IsAvailable();
    }
}
