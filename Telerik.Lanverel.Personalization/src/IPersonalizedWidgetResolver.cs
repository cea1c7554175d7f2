using System;
using System.Text;
using Telerik.Lanverel.Pages.Model;

namespace Telerik.Lanverel.Personalization
{
    /// <summary>
    /// Defines methods that resolve the wrapper type of specific widget and append its properties to already built string.
    /// </summary>
    public interface IPersonalizedWidgetResolver
    {
        /// <summary>
        /// Gets the ExtendedControlDataBase wrapper type for specified widget.
        /// </summary>
        /// <param name="widgetType">Type of the widget.</param>
        /// <returns>The wrapper type.</returns>
        Type ResolveWrapperType(Type widgetType);

        /// <summary>
        /// Appends properties of specified widget to already built string.
        /// </summary>
        /// <param name="output">Expressions separated by semicolon.</param>
        /// <param name="controlData">The data of widget's parent.</param>
        /// <param name="controlType">The type of widget.</param>
        /// <param name="pageDataId">The pageData id of widget's parent.</param>
        /// <param name="appendAllProperties">Indicates whether all properties of widget should be appended to already built string.</param>
        void AppendPersonalizationProperties(StringBuilder output, ControlData controlData, Type controlType, Guid pageDataId, out bool appendAllProperties);
    }
}
