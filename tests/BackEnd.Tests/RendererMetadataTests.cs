/*
 * Checks how PropertiesConfigurator turns a widget model's public properties into designer
 * metadata. Each property gets a type name, a dictionary of Meta_ and Validations_ keys taken from
 * its attributes, and a default value. Properties are then grouped into Basic and Advanced with
 * ordered sections. Widget carries the attributes under test, and Look and Align show how enums
 * become choices. Defaults exercises DefaultValueResolver on its own, one conversion case per
 * property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Progress.Lanverel.Renderer.Designers;
using Progress.Lanverel.Renderer.Designers.Attributes;
using Progress.Lanverel.Renderer.Entities.Content;
using Xunit;

namespace BackEnd.Tests
{
    public class RendererMetadataTests
    {
        /// <summary>
        /// Widget inherits this ViewBag, but it is not among the listed properties.
        /// </summary>
        public class Controller { public string ViewBag { get; set; } }

        /// <summary>
        /// Description sets a choice title, with a quote and a backslash to check escaping. Icon
        /// adds an icon object, and Browsable(false) leaves Hidden out of the choices.
        /// </summary>
        [Flags] public enum Look { [Description("Big \"B\\")] Large = 1, [Icon("s")] Small = 2, [Browsable(false)] Hidden = 4 }

        public enum Align { Left, Right }

        [SectionsOrder("Style", "Content")]
        public class Widget : Controller
        {
            [ContentSection("Content", 2), Required, StringLength(80, MinimumLength = 2), RegularExpression("^a"), DisplayName("Heading text")]
            public string Heading { get; set; }
            [ContentSection("Content", 1), Range(1, 5)] public double? Count { get; set; }
            [ContentSection("Style")] public Look Look { get; set; }
            [ContentSection("Style")] public Align Align { get; set; }
            /// <summary>
            /// Category("Advanced") moves Items into the Advanced group. A MixedContentContext gets
            /// the type content.
            /// </summary>
            [Category("Advanced")] public MixedContentContext Items { get; set; }
            [Browsable(false)] public string Hidden { get; set; }
            [DataType("html")] public string Body { get; set; }
            /// <summary>
            /// A long gets the type number. MaxLength with no limit adds no validation key.
            /// </summary>
            [MaxLength] public long Size { get; set; }
        }

        public class Defaults
        {
            public Align Align { get; set; }
            [DefaultValue("2020-01-02T03:04:05.000Z")] public DateTime When { get; set; }
            /// <summary>
            /// Bad and Invalid hold strings that do not convert to their property type, and
            /// Mismatch puts a double on an int. All three resolve to null in the string form.
            /// </summary>
            [DefaultValue("yesterday")] public DateTime Bad { get; set; }
            [DefaultValue("12")] public int Parsed { get; set; }
            [DefaultValue("x")] public int Invalid { get; set; }
            [DefaultValue("raw")] public object Raw { get; set; }
            [DefaultValue(1.5)] public int Mismatch { get; set; }
        }

        /// <summary>
        /// Shared by every test here and built with a null first argument.
        /// </summary>
        private static readonly PropertiesConfigurator Configurator = new PropertiesConfigurator(null, new DefaultValueResolver());

        /// <summary>
        /// Uses the overload with a third null argument and returns one property's key/value
        /// dictionary.
        /// </summary>
        private static IDictionary<string, string> Meta(string name) =>
            Configurator.GetProperties(typeof(Widget), "w", null).Single(p => p.Name == name).Properties;

        /// <summary>
        /// Keeps the Validations_ keys, cuts off their 12-character prefix and joins them as
        /// Key=Value in dictionary order.
        /// </summary>
        private static string Validations(string name) =>
            string.Join(" ", Meta(name).Where(p => p.Key.StartsWith("Validations_")).Select(p => p.Key.Substring(12) + "=" + p.Value));

        [Fact]
        public void WidgetModelGivesPropertiesAndOrderedSections()
        {
            var properties = Configurator.GetProperties(typeof(Widget), "w");
            // Hidden, marked Browsable(false), and the inherited ViewBag are both missing from the
            // list.
            Assert.Equal("Heading Count Look Align Items Body Size", string.Join(" ", properties.Select(p => p.Name)));
            Assert.Equal("string number multipleChoices choices content html number", string.Join(" ", properties.Select(p => p.Type)));
            // DisplayName sets the title, and the nullable double is marked with Meta_IsNullable.
            Assert.Equal(("Heading text", "True"), (properties[0].Title, properties[1].Properties["Meta_IsNullable"]));
            // Nullable without a default: none; enum: its first member; int: 0.
            Assert.Equal(",,Large,Left,,,0", string.Join(",", properties.Select(p => p.DefaultValue)));

            var groups = Configurator.GetPropertiesHierarchy(typeof(Widget), "w");
            Assert.Equal(new[] { "Basic", "Advanced" }, groups.Select(g => g.Name));
            // Main first; then the sections in SectionsOrder, each by position.
            Assert.Equal("Main: Body Size | Style: Look Align | Content: Count Heading",
                string.Join(" | ", groups[0].Sections.Select(s => s.Name + ": " + string.Join(" ", s.Properties.Select(p => p.Name)))));
            // The Advanced group has one section, named AdvancedMain.
            Assert.Equal("AdvancedMain", groups[1].Sections.Single().Name);
        }

        [Fact]
        public void EnumsBecomeChoicesAndFlagsAllowSeveral()
        {
            Assert.Equal("[{\"Title\":\"Big \\\"B\\\\\",\"Name\":\"Large\",\"Value\":\"Large\",\"Icon\":null},"
                + "{\"Title\":\"Small\",\"Name\":\"Small\",\"Value\":\"Small\",\"Icon\":{\"Name\":\"s\",\"Look\":\"size-xs\"}}]", Meta("Look")["Meta_Choices"]);
            Assert.Equal("True", Meta("Look")["Meta_Choices_AllowMultiple"]);
            Assert.Equal("False", Meta("Align")["Meta_Choices_AllowMultiple"]);
        }

        [Fact]
        public void NumbersHtmlAndValidationAttributesAddKeys()
        {
            Assert.Equal("True", Meta("Body")["Meta_ContainsLinks"]);
            // A whole number gets no decimal places; a MaxLength without a limit adds no key.
            Assert.Equal("", Validations("Size"));
            // Count is a double with Range(1, 5), so it gets 10 decimal places plus Min and Max.
            Assert.Equal("DecimalPlaces=10 Min=1 Max=5", Validations("Count"));
            Assert.Equal("Required=True MinLength=2 MaxLength=80 RegularExpression=^a", Validations("Heading"));
        }

        [Theory]
        [InlineData("Align", false, Align.Left)]
        [InlineData("When", true, "2020-01-02T03:04:05.000Z")]
        [InlineData("When", false, "2020-01-02T03:04:05.0000000Z")]
        [InlineData("Bad", true, null)]
        [InlineData("Parsed", false, 12)]
        [InlineData("Invalid", true, null)]
        [InlineData("Raw", true, "raw")]
        [InlineData("Raw", false, null)]
        [InlineData("Mismatch", true, null)]
        public void DefaultValueFollowsThePropertyType(string name, bool asString, object expected)
        {
            // Looks up the property descriptor by name. The last argument chooses between the
            // string form and the typed value.
            var value = new DefaultValueResolver().GetDefaultValue(TypeDescriptor.GetProperties(typeof(Defaults))[name], "w", asString);
            // DateTime results are printed in round-trip form so they can be compared with string
            // data. The string path keeps the attribute text with three decimals, and the typed
            // path gives seven.
            Assert.Equal(expected, value is DateTime date ? date.ToString("o") : value);
        }
    }
}
