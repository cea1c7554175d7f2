namespace Progress.Lanverel.Renderer.Designers
{
    /// <summary>
    /// Keys of the flags that the configurator writes into a property's metadata.
    /// </summary>
    public static class WidgetMetadataConstants
    {
        public const string IsNullable = "Meta_IsNullable";

        public const string ContainsLinks = "Meta_ContainsLinks";
    }
}
