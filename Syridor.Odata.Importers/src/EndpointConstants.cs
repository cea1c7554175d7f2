/*
 * Builds the relative URLs the importers call: fixed legacy service paths, plus OData action URLs
 * derived from one configurable root path. The root is one static field, so setting
 * ODataWebServiceUrlPath changes every derived URL read afterwards, for every caller in the
 * process. The root-based properties begin with '/', while the Relative-based ones and the string
 * constants do not.
 */
namespace Syridor.Odata.Importers
{
    public static class EndpointConstants
    {
        public const string ControlPropertyServicePath = "Lanverel/Services/Pages/ControlPropertyService.svc";
        public const string ZoneEditorServicePath = "Lanverel/Services/Pages/ZoneEditorService.svc";
        /// <summary>
        /// The query asks for the first page of up to 200 entries, sorted by Name.
        /// </summary>
        public const string LegacyMultisiteEndpoint = "Lanverel/Services/Multisite/Multisite.svc/?sortExpression=Name&take=200&skip=0&page=1&pageSize=200";

        private static string _odataWebServiceUrlPath = "/api/default";

        /// <summary>
        /// Root path for the OData service, always starting with '/' and without a trailing '/'.
        /// Defaults to <c>/api/default</c>.
        /// </summary>
        public static string ODataWebServiceUrlPath
        {
            get => _odataWebServiceUrlPath;
            // Null or blank input restores the default. Other input is trimmed, given one leading
            // '/', and stripped of every trailing '/'. For example, " api/odata/ " becomes
            // "/api/odata". A value made only of slashes, such as "/", leaves an empty root, so
            // SitesODataEndpoint becomes "/sites".
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    _odataWebServiceUrlPath = "/api/default";
                    return;
                }

                var normalized = value.Trim();
                if (!normalized.StartsWith("/", System.StringComparison.Ordinal))
                {
                    normalized = "/" + normalized;
                }

                _odataWebServiceUrlPath = normalized.TrimEnd('/');
            }
        }

        /// <summary>
        /// With the default root this gives "api/default", so the two URLs built from it, such as
        /// "api/default/Default.DuplicateItem()", have no leading '/'.
        /// </summary>
        public static string ODataWebServiceUrlPathRelative => ODataWebServiceUrlPath.TrimStart('/');

        public static string SitesODataEndpoint => ODataWebServiceUrlPath + "/sites";

        public static string InitImportItemUrl => ODataWebServiceUrlPath + "/Default.InitImportItem()";

        public static string RollbackImportItemUrl => ODataWebServiceUrlPath + "/Default.RollbackImportItem()";

        public static string EnsureImportItemUrl => ODataWebServiceUrlPath + "/Default.EnsureImportItem()";

        public static string ImportSQLItemUrl => ODataWebServiceUrlPath + "/Default.ImportSQLItem()";

        public static string DuplicateItemUrl => ODataWebServiceUrlPathRelative + "/Default.DuplicateItem()";

        public static string UpdatePageControlPropertyUrl => ODataWebServiceUrlPathRelative + "/Default.UpdatePageControlProperty()";

        /// <summary>Path only, without host.</summary>
        public static string LegacySiteModulesEndpoint(string siteId)
        {
            // siteId is inserted verbatim between the fixed segments.
            return "/Lanverel/Services/Multisite/Multisite.svc/" + siteId + "/config/";
        }

        public static string LegacyModuleBuilderModules() => "/Lanverel/Services/DynamicModules/ContentTypeService.svc/";

        public static string LegacyModuleInfo(string moduleId)
        {
            // Unlike LegacyModuleBuilderModules, this path and the one in LegacyTypeInfo have no
            // leading '/'.
            return "Lanverel/Services/DynamicModules/ContentTypeService.svc/" + moduleId + "/types/";
        }

        public static string LegacyTypeInfo(string moduleId, string typeId)
        {
            return "Lanverel/Services/DynamicModules/ContentTypeService.svc/" + moduleId + "/types/" + typeId + "/";
        }

        public static string LegacyModuleProperties(string typeName)
        {
            // typeName is inserted verbatim partway through a fixed, already-encoded nodeName
            // value.
            return "/Lanverel/Services/Configuration/ConfigSectionItems.svc/?nodeName=PropertyMappingsfA%3D%3DTypeSettings_" + typeName + "fA%3D%3DTypesfA%3D%3DServiceElement_systemfA%3D%3DServicesfA%3D%3DRouteElement_LanverelfA%3D%3DRoutesfA%3D%3DwebServicesConfig&mode=Navigation";
        }

        public static string ModuleEditorCustom(string contentType)
        {
            // A null contentType is sent as empty. Escaping keeps reserved characters from
            // breaking the query: "A B&C" becomes "A%20B%26C".
            var escaped = System.Uri.EscapeDataString(contentType ?? "");
            return "/Lanverel/Services/MetaData/ModuleEditor.svc/custom/?contentType=" + escaped + "&skip=0&take=500&filter=";
        }
    }
}
