using System;

namespace Telerik.Lanverel.Personalization
{
    /// <summary>
    /// Base interface of a criterion context invoker, used to attach correct criterion settings within the calling context
    /// </summary>
    public interface ICriterionContextEvaluator
    {
        /// <summary>
        /// Set correct criterion settings in the calling context
        /// </summary>
        /// <param name="criterionName">Name of the used criterion, exp. DayOfWeek</param>
        /// <param name="criterionValue">Settings of the criterion, it can be a string or a complex format, depending on the criterion</param>
        void SetPersonalizationContext(string criterionName, string criterionValue);
    }
}
