namespace Syridor.Chameleon.Data.Models
{
    /// <summary>
    /// Categorically defines the style for which the lanverel object (and it's dependencies) are imported
    /// </summary>
    public enum ImportType
    {
        /// <summary>
        /// This is the default value of the enum.
        /// </summary>
        NotSpecified,
        ImportChildrenFlat,
        ImportChildrenDeep,
        ImportCurrentItem,
        Custom,
    }
}
