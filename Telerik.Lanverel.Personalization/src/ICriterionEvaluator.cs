namespace Telerik.Lanverel.Personalization
{
    /// <summary>
    /// Criterion match evaluation interface contract.
    /// </summary>
    public interface ICriterionEvaluator
    {
        /// <summary>
        /// Checks if current context match criterion rule settings. 
        /// </summary>
        /// <param name="settings">Criterion settings as string, which is defined by filter UI and stored in the page definitions as string</param>
        /// <param name="testContext">Unique set of properties(names and values), used for testing. Relevant for other criteria. </param>
        /// <returns>Boolean value (true or false) if a criterion match is successful</returns>
        bool IsMatch(string settings, IPersonalizationTestContext testContext);
    }
}
