namespace Telerik.Lanverel.Personalization
{
    /// <summary>
    /// Represents result of criterion validation.
    /// </summary>
    public class CriterionValidationResult
    {
        /// <summary>
        /// Gets or sets if the criterion is valid.
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Gets or sets a validation error Id.
        /// </summary>
        public string ErrorId { get; set; }

        /// <summary>
        /// Gets or sets an error message. 
        /// </summary>
        public string ErrorMessage { get; set; }
    }
}
