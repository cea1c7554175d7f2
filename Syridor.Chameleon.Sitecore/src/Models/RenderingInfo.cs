namespace Syridor.Chameleon.Sitecore.Models
{
    /// <summary>
    /// One rendering placed on an item's layout, with the device, placeholder and data source it
    /// uses.
    /// </summary>
    public class RenderingInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Placeholder { get; set; }
        public string DeviceId { get; set; }
        public string DataSourceId { get; set; }
        public string DataSourceName { get; set; }
        public RenderingDetails RenderingDetails { get; set; }
    }

    /// <summary>
    /// What a rendering item runs: its kind (Controller, View or the template name) and its
    /// controller, action or view path.
    /// </summary>
    public class RenderingDetails
    {
        public string Type { get; set; }
        public string Controller { get; set; }
        public string Action { get; set; }
        public string View { get; set; }
    }
}
