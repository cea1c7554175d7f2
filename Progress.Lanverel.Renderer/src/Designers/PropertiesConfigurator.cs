/*
 * Turns the public properties of a type into designer metadata DTOs and can group them into
 * categories and sections. GetProperties reads each browsable property through TypeDescriptor and
 * maps its CLR type to a type label. It fills in title, section, category, position and default
 * value from attributes and an optional resolver, and recurses into complex, list and dictionary
 * child types. ProcessPropertyMetadataContainer then adds string entries to each DTO's Properties
 * map, such as enum choices as a JSON array, decimal places, validator rules under the
 * Validations_ prefix and attribute values under Meta_ keys, before handing the DTO to each
 * injected IPropertyConfigurator. GetPropertiesHierarchy sorts that flat list into sections and
 * then into the Basic, QuickEdit and Advanced categories.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Web;
using Progress.Lanverel.Renderer.Designers.Attributes;
using Progress.Lanverel.Renderer.Designers.Dto;

namespace Progress.Lanverel.Renderer.Designers
{
    /// <summary>
    /// Provides operations on the metadata.
    /// </summary>
    public class PropertiesConfigurator : IPropertiesConfigurator
    {
        /// <summary>
        /// Prefix for validator entries in a container's Properties map: a validator key K is
        /// stored as "Validations_K", and the decimal-places entry uses the same prefix written out
        /// in full.
        /// </summary>
        internal const string Validations = "Validations_";

        /// <summary>
        /// Optional; when null, as after the parameterless constructor, GetProperties leaves
        /// DefaultValue unset.
        /// </summary>
        private readonly IDefaultValueResolver defaultValueResolver;
        /// <summary>
        /// Optional extra configurators that run last on each property, in enumeration order, after
        /// all built-in processing; null skips them.
        /// </summary>
        private readonly IEnumerable<IPropertyConfigurator> propertyConfigurators;

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertiesConfigurator"/> class.
        /// </summary>
        public PropertiesConfigurator()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertiesConfigurator"/> class.
        /// </summary>
        /// <param name="propertyConfigurators">The property configurators.</param>
        /// <param name="defaultValueResolver">The default value resolver.</param>
        public PropertiesConfigurator(IEnumerable<IPropertyConfigurator> propertyConfigurators, IDefaultValueResolver defaultValueResolver)
        {
            // Both dependencies are stored as given with no null check; each place that uses them
            // tests for null instead.
            this.propertyConfigurators = propertyConfigurators;
            this.defaultValueResolver = defaultValueResolver;
        }

        /// <summary>
        /// Gets the properties for a given entityContainer.
        /// </summary>
        /// <param name="entityContainer">The entity container.</param>
        /// <param name="componentName">Name of the component.</param>
        /// <param name="packageName">Name of the package.</param>
        /// <returns>Array of properties.</returns>
        public virtual PropertyMetadataContainerDto[] GetProperties(Type entityContainer, string componentName, string packageName)
        {
            var properties = new List<PropertyMetadataContainerDto>();
            Type childType;
            // The container itself must map to complex, enumerable or dictionary. A null type, or
            // one that maps to a label such as "number" or "string", yields an empty array. The
            // childType set here is overwritten for each property when its DTO is created.
            if (entityContainer != null && IsComplexType(this.GetPropertyType(entityContainer, out childType)))
            {
                // Descriptors come from TypeDescriptor, so inherited public properties are
                // included; each one that passes the two filters below becomes one DTO, in
                // descriptor order.
                foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(entityContainer).OfType<PropertyDescriptor>())
                {
                    var browsableAttribute = descriptor.Attributes.OfType<BrowsableAttribute>().FirstOrDefault();

                    // The match is by the simple name of the component type the descriptor
                    // reports, so a class named Controller or ControllerBase in any namespace is
                    // skipped too.
                    if (descriptor.ComponentType.Name == "Controller" || descriptor.ComponentType.Name == "ControllerBase")
                    {
                        // Ignore members coming from the MVC controller base classes.
                        continue;
                    }

                    // A property with [Browsable(false)] is left out entirely: no DTO and no
                    // recursion into its type.
                    if (browsableAttribute != null && !browsableAttribute.Browsable)
                    {
                        continue;
                    }

                    // Type comes from the descriptor overload, which honours a DataType custom
                    // type and blanks dictionaries without LengthDependsOn; it also sets childType
                    // for the recursion below.
                    var propMetadataContainer =
                        new PropertyMetadataContainerDto
                        {
                            Name = descriptor.Name,
                            Type = this.GetPropertyType(descriptor, out childType),
                        };

                    if (this.defaultValueResolver != null)
                    {
                        // The resolver's result is kept only when it is a string; any other
                        // object, or null, leaves DefaultValue null.
                        propMetadataContainer.DefaultValue = this.defaultValueResolver.GetDefaultValue(descriptor, componentName, true) as string;
                    }

                    // A [DisplayName] value wins; otherwise the raw property name is the title.
                    propMetadataContainer.Title = GetTitle(descriptor) ?? descriptor.Name;
                    // SectionName and CategoryName stay null when their attributes are absent.
                    // Later a null section falls back to Main or AdvancedMain and a null category
                    // to Basic, and a missing position is 0.
                    propMetadataContainer.SectionName = GetSectionName(descriptor);
                    propMetadataContainer.CategoryName = GetCategoryName(descriptor);
                    propMetadataContainer.Position = GetPosition(descriptor);

                    if (childType != null)
                    {
                        // A complex child, list item type or dictionary value type gets its own
                        // nested DTO array, built with the same component and package names.
                        propMetadataContainer.TypeChildProperties = this.GetProperties(childType, componentName, packageName);
                    }

                    // Runs after the base fields are set because it reads Type and may rewrite it,
                    // for example turning an enum into "choices" or "multipleChoices".
                    this.ProcessPropertyMetadataContainer(descriptor, propMetadataContainer, componentName, packageName);
                    // Only Nullable<T> counts: an int? property gives "True", while a string or
                    // other reference type gives "False".
                    propMetadataContainer.Properties.Add(WidgetMetadataConstants.IsNullable, (Nullable.GetUnderlyingType(descriptor.PropertyType) != null).ToString());
                    properties.Add(propMetadataContainer);
                }
            }

            // Order is descriptor order; sorting happens only in GetPropertiesHierarchy.
            return properties.ToArray();
        }

        /// <summary>
        /// Gets the properties from an entity container organized in Sections and Categories.
        /// </summary>
        /// <param name="entityContainer">The type of the container.</param>
        /// <param name="componentName">Name of the component.</param>
        /// <param name="packageName">Name of the package.</param>
        /// <returns>List of properties.</returns>
        public virtual IList<CategoryGroupDto> GetPropertiesHierarchy(Type entityContainer, string componentName, string packageName)
        {
            // The same type is used twice: once for the property list and once for its
            // SectionsOrder attribute, which fixes the section order.
            return OrderPropertiesInCategories(this.GetProperties(entityContainer, componentName, packageName), entityContainer);
        }

        /// <summary>
        /// Resolves the metadata for an artificial "choices" property container.
        /// </summary>
        /// <param name="propertyContainer">The property container.</param>
        /// <param name="choices">The choices.</param>
        /// <param name="allowMultiple">if set to <c>true</c> [allow multiple].</param>
        /// <exception cref="ArgumentNullException">
        /// propertyContainer
        /// or
        /// choices
        /// </exception>
        protected static void ConfigureAsChoices(PropertyMetadataContainerDto propertyContainer, IList<ChoiceValueDto> choices, bool allowMultiple)
        {
            if (propertyContainer == null)
            {
                throw new ArgumentNullException("propertyContainer");
            }

            if (choices == null)
            {
                throw new ArgumentNullException("choices");
            }

            // A chipchoice or radioChoices type set earlier, for instance through a DataType
            // custom type, keeps its name; every other type becomes "choices".
            if (propertyContainer.Type != "chipchoice" && propertyContainer.Type != "radioChoices")
            {
                propertyContainer.Type = "choices";
            }
            if (allowMultiple)
            {
               // allowMultiple overrides even chipchoice and radioChoices, so a flags enum always
               // ends as "multipleChoices".
               propertyContainer.Type = "multipleChoices";
            }

            // Builds a JSON array by hand, with each text escaped as a JSON string. Two choices
            // give "[{...},{...}]", and the closing bracket comes from the last item.
            var builder = new StringBuilder("[");

            for (int i = 0; i < choices.Count; i++)
            {
                var choice = choices[i];

                // With no icon, the Icon field is the unquoted JSON literal null; otherwise it is
                // an object with Name and Look.
                var iconJson = "null";
                if (choice.Icon != null)
                {
                    iconJson = "{\"Name\":\"" + HttpUtility.JavaScriptStringEncode(choice.Icon.Name) + "\",\"Look\":\"" + HttpUtility.JavaScriptStringEncode(choice.Icon.Look) + "\"}";
                }

                // Example: Title "Low", Name "Low", Value "Low" and no icon give
                // {"Title":"Low","Name":"Low","Value":"Low","Icon":null}. A quote inside a text is
                // escaped by JavaScriptStringEncode, so the text stays a valid JSON string.
                builder.Append("{\"Title\":\"" + HttpUtility.JavaScriptStringEncode(choice.Title) + "\",\"Name\":\"" + HttpUtility.JavaScriptStringEncode(choice.Name) + "\",\"Value\":\"" + HttpUtility.JavaScriptStringEncode(choice.Value) + "\",\"Icon\":" + iconJson + "}");

                if (i != choices.Count - 1)
                {
                    builder.Append(',');
                }
                else
                {
                    builder.Append(']');
                }
            }

            // With no choices the loop never runs, so this line closes the array as "[]".
            if (choices.Count == 0)
            {
                builder.Append(']');
            }

            // Meta_Choices holds the JSON text, and Meta_Choices_AllowMultiple holds "True" or
            // "False" from bool.ToString.
            propertyContainer.Properties.Add("Meta_Choices", builder.ToString());
            propertyContainer.Properties.Add("Meta_Choices_AllowMultiple", allowMultiple.ToString());
        }

        /// <summary>
        /// Extends, updates, the metadata container with details coming from validator attributes, etc...
        /// </summary>
        /// <param name="descriptor">The descriptor.</param>
        /// <param name="propertyContainer">The property container.</param>
        /// <param name="componentName">Name of the component.</param>
        /// <param name="packageName">Name of the package.</param>
        /// <exception cref="ArgumentNullException">
        /// descriptor
        /// or
        /// propertyContainer
        /// </exception>
        protected virtual void ProcessPropertyMetadataContainer(PropertyDescriptor descriptor, PropertyMetadataContainerDto propertyContainer, string componentName, string packageName)
        {
            if (descriptor == null)
            {
                throw new ArgumentNullException("descriptor");
            }

            if (propertyContainer == null)
            {
                throw new ArgumentNullException("propertyContainer");
            }

            // Nullable wrappers are stripped, so an int? property is treated as int and an enum?
            // property still gets its choices.
            Type actualType = GetActualType(descriptor);

            // Enum processing rewrites Type before the number check, so an enum given a "number"
            // custom data type ends as choices and gets no decimal places.
            if (actualType.IsEnum)
            {
                ProcessEnumType(actualType, propertyContainer);
            }

            // Uses the already mapped label, so a "number" custom data type on a non-numeric
            // property reaches ProcessNumberType, which then adds nothing.
            if (propertyContainer.Type == "number")
            {
                ProcessNumberType(actualType, propertyContainer);
            }

            if (propertyContainer.Type == "html")
            {
                // The built-in mapping never yields "html", so this label can come only from a
                // DataType custom type or a MappedType attribute.
                propertyContainer.Properties[WidgetMetadataConstants.ContainsLinks] = bool.TrueString;
            }

            AttributeCollection attrCollection = descriptor.Attributes;

            // Lookup is by exact attribute type: DescriptionAttribute itself is serialized as
            // Meta_Description_Description, while a subclass of it falls to the generic branch.
            var keyPropDict = new Dictionary<Type, IEnumerable<string>>()
            {
                { typeof(DescriptionAttribute), new[] { "Description" } },
            };

            // Each attribute takes exactly one of the two branches. An attribute that is not in
            // the map, yields nothing from the validator configurator and is not marked
            // [DataContract] adds nothing.
            foreach (Attribute attr in attrCollection)
            {
                Type attrType = attr.GetType();

                if (keyPropDict.ContainsKey(attrType))
                {
                    IEnumerable<string> propsToLoad = keyPropDict[attrType];
                    SerializeAttribute(attr, propsToLoad, propertyContainer);
                }
                else
                {
                    // Both run for every unmapped attribute, so one attribute can add a
                    // Validations_ entry and Meta_ entries at once.
                    ProcessValidatorAttributes(attr, propertyContainer);
                    ProcessAutoSerializedAttribute(attr, propertyContainer);
                }
            }

            if (this.propertyConfigurators != null)
            {
                foreach (var configurator in this.propertyConfigurators)
                {
                    // Configurators see the container after all built-in entries are written; they
                    // get the component name but not the package name.
                    configurator.ProcessPropertyMetadataContainer(descriptor, propertyContainer, componentName);
                }
            }
        }

        /// <summary>
        /// Builds the top level. Basic is always present, even with no sections; QuickEdit and
        /// Advanced appear only when they have at least one section, in that order.
        /// </summary>
        private static IList<CategoryGroupDto> OrderPropertiesInCategories(PropertyMetadataContainerDto[] properties, Type entityContainerType)
        {
            // Take the properties for the basic and quick edit categories.
            IList<SectionDto> propertyGroups = OrderPropertiesInSections(properties, entityContainerType);
            // Each section carries one of these three category names, because the section step
            // maps any other category to Basic, so no section is lost here. Filtering keeps the
            // section order.
            List<SectionDto> basicSection = propertyGroups.Where(x => x.CategoryName == "Basic").ToList();
            List<SectionDto> quickEditSection = propertyGroups.Where(x => x.CategoryName == "QuickEdit").ToList();

            // Take the properties with "Advanced" category.
            List<SectionDto> advancedSection = propertyGroups.Where(x => x.CategoryName == "Advanced").ToList();

            var groups = new List<CategoryGroupDto>()
            {
                new CategoryGroupDto()
                {
                    Name = "Basic",
                    Sections = basicSection
                }
            };

            if (quickEditSection.Count > 0)
            {
                groups.Add(new CategoryGroupDto()
                {
                    Name = "QuickEdit",
                    Sections = quickEditSection
                });
            }

            if (advancedSection.Count > 0)
            {
                groups.Add(
                    new CategoryGroupDto()
                    {
                        Name = "Advanced",
                        Sections = advancedSection
                    });
            }

            return groups;
        }

        /// <summary>
        /// Groups properties into sections while keeping the sort order: sections named in the
        /// type's SectionsOrder attribute come in that order, and properties inside a section run
        /// by Position.
        /// </summary>
        private static IList<SectionDto> OrderPropertiesInSections(PropertyMetadataContainerDto[] properties, Type entityContainerType)
        {
            var groups = new List<SectionDto>();
            // Array.IndexOf gives -1 for a null section or one missing from the list, so those
            // properties sort before every listed one. Example: order ["Style","Data"] puts null
            // or "Extra" at -1, Style at 0 and Data at 1. OrderBy is stable, so equal positions
            // keep descriptor order.
            string[] orderedSections = GetOrderedSections(entityContainerType);

            // First sort them by sections and then by position
            foreach (PropertyMetadataContainerDto item in properties
                .OrderBy(x => Array.IndexOf(orderedSections, x.SectionName))
                .ThenBy(x => x.Position))
            {
                // A name containing '/' takes its section from the first segment, so
                // "Layout/Width" goes to section "Layout" whatever its attribute says; a name made
                // only of slashes has no parts and is dropped.
                List<string> nameParts = item.Name.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (nameParts.Count > 0)
                {
                    // The category is resolved first because the default section name depends on
                    // it.
                    string categoryName = GetCategoryName(item.CategoryName);
                    string sectionName = GetSectionName(item.SectionName, categoryName);

                    if (nameParts.Count > 1)
                    {
                        sectionName = nameParts[0];
                        AddToSection(item, groups, sectionName, categoryName);
                    }
                    else
                    {
                        AddToSection(item, groups, sectionName, categoryName);
                    }
                }
            }

            return groups;
        }

        private static string GetCategoryName(string categoryName)
        {
            // Only Advanced and QuickEdit are kept, compared case-sensitively; null, empty or any
            // other category, lowercase "advanced" included, maps to Basic.
            if (categoryName == "Advanced" || categoryName == "QuickEdit")
            {
                return categoryName;
            }

            return "Basic";
        }

        private static string GetSectionName(string sectionName, string categoryName)
        {
            string name = sectionName;
            if (string.IsNullOrEmpty(sectionName))
            {
                // A null or empty section falls back to "AdvancedMain" in the Advanced category
                // and to "Main" elsewhere, QuickEdit included.
                name = (categoryName == "Advanced") ? "AdvancedMain" : "Main";
            }

            return name;
        }

        private static void AddToSection(
            PropertyMetadataContainerDto propertyContainer,
            List<SectionDto> groups,
            string sectionName,
            string categoryName)
        {
            // Sections are keyed by category and name together, so the same section name under
            // Basic and Advanced produces two separate sections.
            SectionDto group = groups.FirstOrDefault(x => x.CategoryName == categoryName && x.Name == sectionName);

            if (group == null)
            {
                // Main sections get a null title and go to the front of the list, ahead of
                // named sections.
                bool isMainSection = sectionName == "Main" || sectionName == "AdvancedMain";
                string sectionTitle = isMainSection ? null : sectionName;
                group = new SectionDto(sectionName, sectionTitle, categoryName);
                if (isMainSection)
                {
                    groups.Insert(0, group);
                }
                else
                {
                    groups.Add(group);
                }
            }

            // Appending keeps the properties in the order sorted above.
            group.Properties.Add(propertyContainer);
        }

        /// <summary>
        /// These three labels are the ones for which GetProperties lists nested properties.
        /// </summary>
        private static bool IsComplexType(string containerType)
        {
            return containerType == "complex" || containerType == "enumerable" || containerType == "dictionary";
        }

        private static string ExtractFromAttribute<TAttr>(PropertyDescriptor descriptor, string attrPropName, string defaultValue)
            where TAttr : Attribute
        {
            // Reads a named property from the first TAttr on the property through TypeDescriptor;
            // the name match is case-sensitive. It returns defaultValue when the attribute or the
            // property is absent, and otherwise the value's ToString, so a Position of 3 comes
            // back as "3".
            TAttr attr = descriptor.Attributes.OfType<TAttr>().FirstOrDefault();

            if (attr != null)
            {
                PropertyDescriptor prop = TypeDescriptor.GetProperties(attr).Find(attrPropName, false);
                if (prop != null)
                {
                    return prop.GetValue(attr).ToString();
                }
            }

            return defaultValue;
        }

        private static string[] ExtractArrayFromAttribute<TAttr>(Type type, string attrPropName)
         where TAttr : Attribute
        {
            // Reads attributes declared on the type, not on a property. A value that is not a
            // string[] comes back null from the as cast, while an absent attribute gives an empty
            // array.
            TAttr attr = TypeDescriptor.GetAttributes(type).OfType<TAttr>().FirstOrDefault();

            if (attr != null)
            {
                PropertyDescriptor prop = TypeDescriptor.GetProperties(attr).Find(attrPropName, false);
                if (prop != null)
                {
                    return prop.GetValue(attr) as string[];
                }
            }

            return Array.Empty<string>();
        }

        private static string GetTitle(PropertyDescriptor descriptor)
        {
            return ExtractFromAttribute<DisplayNameAttribute>(descriptor, "DisplayName", null);
        }

        private static string GetSectionName(PropertyDescriptor descriptor)
        {
            return ExtractFromAttribute<ContentSectionAttribute>(descriptor, "Name", null);
        }

        private static string GetCategoryName(PropertyDescriptor descriptor)
        {
            return ExtractFromAttribute<CategoryAttribute>(descriptor, "Category", null);
        }

        private static int GetPosition(PropertyDescriptor descriptor)
        {
            string position = ExtractFromAttribute<ContentSectionAttribute>(descriptor, "Position", null);
            // TryParse also accepts a null string, so a property without a ContentSection
            // attribute gets position 0, as does one whose position text is not a whole number.
            if (int.TryParse(position, out var parsedPosition))
            {
                return parsedPosition;
            }

            return 0;
        }

        private static string[] GetOrderedSections(Type type)
        {
            return ExtractArrayFromAttribute<SectionsOrderAttribute>(type, "Sections");
        }

        private static Type GetActualType(PropertyDescriptor descriptor)
        {
            // Example: int? gives int, while int and string come back unchanged.
            return Nullable.GetUnderlyingType(descriptor.PropertyType) ?? descriptor.PropertyType;
        }

        private static void ProcessValidatorAttributes(Attribute attr, PropertyMetadataContainerDto propertyContainer)
        {
            // A new validator configurator is created for each attribute and is also given the
            // container.
            var configurator = new PropertyValidatorsConfigurator();
            IDictionary<string, object> validatorMetaProps = configurator.GetMetaProperties(attr, propertyContainer);

            if (validatorMetaProps.Count == 0)
            {
                return;
            }

            foreach (var item in validatorMetaProps)
            {
                // Each returned key K is written through the indexer as "Validations_K", using the
                // value's ToString.
                propertyContainer.Properties[Validations + item.Key] = item.Value.ToString();
            }
        }

        private static void ProcessNumberType(Type actualType, PropertyMetadataContainerDto propertyContainer)
        {
            // Only float, double and decimal are allowed up to 10 decimal places; whole numbers
            // take none.
            var typeCode = Type.GetTypeCode(actualType);
            if (typeCode == TypeCode.Single || typeCode == TypeCode.Double || typeCode == TypeCode.Decimal)
            {
                propertyContainer.Properties["Validations_DecimalPlaces"] = "10";
            }
        }

        private static void ProcessEnumType(Type enumType, PropertyMetadataContainerDto propertyContainer)
        {
            IList<ChoiceValueDto> choices = new List<ChoiceValueDto>();

            // Each member name not hidden below becomes one choice, in the order Enum.GetNames
            // returns them.
            foreach (string memberName in Enum.GetNames(enumType))
            {
                // GetMember can return more than one match; only the member declared on the enum
                // itself is taken.
                MemberInfo member = enumType.GetMember(memberName).FirstOrDefault(m => m.DeclaringType == enumType);

                var browsableAttribute = member.GetCustomAttribute<BrowsableAttribute>(false);
                // [Browsable(false)] on an enum member removes that choice.
                if (browsableAttribute != null && !browsableAttribute.Browsable)
                {
                    continue;
                }

                // Both constructor arguments are the member name, so the enum's numeric values
                // never reach the choices.
                var choiceValue = new ChoiceValueDto(memberName, memberName);
                
                var description = member.GetCustomAttributes<DescriptionAttribute>(false).FirstOrDefault();
                if (description != null)
                {
                    // A [Description] on the member replaces the title.
                    choiceValue.Title = description.Description;
                }

                var iconAttr = member.GetCustomAttributes<IconAttribute>(false).FirstOrDefault();
                if (iconAttr != null)
                {
                    // Only the icon name is carried over; Look stays as IconDto's constructor
                    // leaves it.
                    choiceValue.Icon = new IconDto(iconAttr.Name);
                }

                choices.Add(choiceValue);
            }

            // [Flags] on the enum is what turns on multiple selection.
            bool isBitValued = enumType.GetCustomAttributes<FlagsAttribute>().Any();
            ConfigureAsChoices(propertyContainer, choices, isBitValued);
        }

        private static void ProcessAutoSerializedAttribute(Attribute attr, PropertyMetadataContainerDto propertyContainer)
        {
            Type attrType = attr.GetType();
            // Only attribute classes marked [DataContract] are auto-serialized; all other
            // attributes add nothing here.
            var dataContractAttribute = attrType.GetCustomAttribute<DataContractAttribute>();

            if (dataContractAttribute != null)
            {
                string attributeSuffix = "Attribute";
                // DataContract's Name, when set, replaces the class name as the namespace, and the
                // "Attribute" suffix is stripped case-insensitively either way. Example: a class
                // RangeLimitAttribute with no Name gives "RangeLimit".
                string metaNsName = dataContractAttribute.Name ?? attrType.Name;
                if (metaNsName.EndsWith(attributeSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    metaNsName = metaNsName.Substring(0, metaNsName.Length - attributeSuffix.Length);
                }

                // Only public instance properties marked [DataMember] are written, under their CLR
                // names, so DataMember's Name is not used. Example: a Max of 5 becomes
                // "Meta_RangeLimit_Max" = "5".
                var props = attrType.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .Where(x => x.GetCustomAttribute<DataMemberAttribute>() != null).ToList();

                SerializeAttribute(attr, metaNsName, props, propertyContainer);
            }
        }

        private static void SerializeAttribute(
            Attribute attr,
            IEnumerable<string> propsToSerialize,
            PropertyMetadataContainerDto propertyContainer)
        {
            string attributeSuffix = "Attribute";
            Type attrType = attr.GetType();
            // In this name-list variant the namespace is always the class name minus "Attribute",
            // and only public instance properties named in the list are written. Example:
            // DescriptionAttribute with "Description" gives the key
            // "Meta_Description_Description".
            string metaNsName = attrType.Name;
            if (metaNsName.EndsWith(attributeSuffix, StringComparison.OrdinalIgnoreCase))
            {
                metaNsName = metaNsName.Substring(0, metaNsName.Length - attributeSuffix.Length);
            }

            var props = attrType.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(x => propsToSerialize.Contains(x.Name)).ToList();

            SerializeAttribute(attr, metaNsName, props, propertyContainer);
        }

        private static void SerializeAttribute(
            Attribute attr,
            string propNamespace,
            IList<PropertyInfo> propsToSerialize,
            PropertyMetadataContainerDto propertyContainer)
        {
            // An empty property list writes nothing.
            if (propsToSerialize.Count <= 0)
            {
                return;
            }

            foreach (PropertyInfo prop in propsToSerialize)
            {
                object val = prop.GetValue(attr);
                // A null property value is stored as a null string rather than skipped.
                AddMetaProp(propNamespace, prop.Name, val != null ? val.ToString() : null, propertyContainer);
            }
        }

        private static void AddMetaProp(string propNamespace, string propName, string propValue, PropertyMetadataContainerDto propertyContainer)
        {
            // Keys take the form Meta_{namespace}_{property}.
            string metaPropName = "Meta_" + propNamespace + "_" + propName;
            propertyContainer.Properties.Add(metaPropName, propValue);
        }

        private string GetPropertyType(PropertyDescriptor descriptor, out Type childType)
        {
            Type actualType = GetActualType(descriptor);
            childType = null;

            TypeCode typeCode = Type.GetTypeCode(actualType);

            var dataTypeAttribute = descriptor.Attributes.OfType<DataTypeAttribute>().FirstOrDefault();
            // A non-empty DataType custom type wins over every built-in rule. childType is still
            // set for class or struct types so their nested properties are listed, but not for
            // strings, numbers or enums.
            if (dataTypeAttribute != null && !string.IsNullOrEmpty(dataTypeAttribute.CustomDataType))
            {
                if (typeCode == TypeCode.Object)
                {
                    childType = actualType;
                }

                return dataTypeAttribute.CustomDataType;
            }

            // Otherwise the type-only mapping decides the label and fills childType.
            string propertyType = this.GetPropertyType(actualType, out childType);

            // A dictionary needs [LengthDependsOn] to keep its label; without it the label becomes
            // null, but childType still holds the dictionary's value type, so GetProperties still
            // recurses into it.
            if (propertyType == "dictionary" && descriptor.Attributes.OfType<LengthDependsOnAttribute>().FirstOrDefault() == null)
            {
                propertyType = null;
            }

            return propertyType;
        }

        private string GetPropertyType(Type actualType, out Type childType)
        {
            childType = null;

            TypeCode typeCode = Type.GetTypeCode(actualType);
            // Checks run in a fixed order and the first match wins. Guid comes first because its
            // TypeCode is Object, which would otherwise map it to "complex".
            if (actualType.Equals(typeof(Guid)))
            {
                return "uuid";
            }

            // Because inherit is false, a MappedType on a base class is ignored. The attribute's
            // DataType replaces the built-in label and childType stays null.
            MappedTypeAttribute mappedTypeAttribute = actualType.GetCustomAttributes(false).OfType<MappedTypeAttribute>().FirstOrDefault();
            if (mappedTypeAttribute != null)
            {
                return mappedTypeAttribute.DataType;
            }

            if (actualType.IsEnum)
            {
                return "choices";
            }

            // Must come before the IEnumerable check, because string implements IEnumerable and
            // would otherwise map to "enumerable".
            if (actualType == typeof(string))
            {
                return "string";
            }

            if (actualType.IsGenericType)
            {
                // Every generic type ends in this block, so one that is neither a string-keyed
                // dictionary nor an item list maps to null; List<int>, KeyValuePair<,> and a
                // nullable item type are examples. Example: Dictionary<string, Foo> gives
                // "dictionary" with childType Foo, while Dictionary<int, Foo> gives null.
                var genericParameters = actualType.GetGenericArguments();
                var genericType = actualType.GetGenericTypeDefinition();

                // Only dictionaries with string keys are supported.
                if (genericParameters[0] == typeof(string) && new[] { typeof(IDictionary<,>), typeof(Dictionary<,>) }.Contains(genericType))
                {
                    childType = genericParameters[1];
                    return "dictionary";
                }
                else if (new[] { typeof(IEnumerable<>), typeof(IList<>) }.Contains(genericType))
                {
                    childType = genericParameters[0];

                    // The item type is mapped recursively, and only complex items or strings
                    // count. Example: IList<Foo> gives "enumerable" with childType Foo,
                    // IEnumerable<string> gives "enumerable" with childType null, and
                    // IEnumerable<int> maps to "number" and falls through to null.
                    var childPropType = this.GetPropertyType(childType, out var typeOfChildType);
                    if (childPropType == "complex" || childPropType == "string")
                    {
                        childType = childPropType == "complex" ? genericParameters[0] : null;
                        return "enumerable";
                    }
                }

                return null;
            }

            // Non-generic collections and arrays land here with childType null, so string[] or
            // Foo[] lists no nested properties.
            if (typeof(System.Collections.IEnumerable).IsAssignableFrom(actualType))
            {
                return "enumerable";
            }

            switch (typeCode)
            {
                case TypeCode.Boolean:
                    return "bool";
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                // Char is mapped to "number" along with the integer and floating types.
                case TypeCode.Char:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return "number";
                case TypeCode.DateTime:
                    return "datetime";
                // Any remaining class or struct, such as TimeSpan, is "complex" and becomes its
                // own childType for nested listing.
                case TypeCode.Object:
                    childType = actualType;
                    return "complex";
                // Only the Empty and DBNull type codes reach this branch, since String is handled
                // above.
                default:
                    return null;
            }
        }
    }
}
