// Stand-in for the EWS Managed API and the Exchange server behind it (see README): property definitions,
// extended properties and property sets.
using System;
using System.Globalization;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class PropertyDefinitionBase
    {
    }

    /// <summary>
    /// A first-class property of the schema. The stand-in always loads every property, so these only name
    /// what a caller asks for.
    /// </summary>
    public sealed class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition()
        {
        }
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition DisplayName = new PropertyDefinition();
        public static readonly PropertyDefinition Id = new PropertyDefinition();
        public static readonly PropertyDefinition ChildFolderCount = new PropertyDefinition();
        public static readonly PropertyDefinition TotalCount = new PropertyDefinition();
        public static readonly PropertyDefinition ParentFolderId = new PropertyDefinition();
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition Subject = new PropertyDefinition();
    }

    /// <summary>
    /// A MAPI property named by its tag, or by a property set and an id or a name. Two definitions with the
    /// same tag (or set and id or name) and the same type have the same Key, and so are the same property.
    /// </summary>
    public sealed class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType)
            : this("0x" + tag.ToString("X4"), null, mapiType)
        {
            Tag = tag;
        }

        public ExtendedPropertyDefinition(DefaultExtendedPropertySet extendedPropertySet, int id, MapiPropertyType mapiType)
            : this(extendedPropertySet + "#" + id, null, mapiType)
        {
        }

        public ExtendedPropertyDefinition(DefaultExtendedPropertySet extendedPropertySet, string name, MapiPropertyType mapiType)
            : this(extendedPropertySet + ":" + name, name, mapiType)
        {
        }

        public ExtendedPropertyDefinition(Guid propertySetId, string name, MapiPropertyType mapiType)
            : this(propertySetId.ToString("B") + ":" + name, name, mapiType)
        {
        }

        internal ExtendedPropertyDefinition(string id, string name, MapiPropertyType mapiType)
        {
            Id = id.ToLowerInvariant();
            Name = name;
            DataType = mapiType;
        }

        public int Tag { get; }

        public MapiPropertyType DataType { get; }

        public string Name { get; }

        /// <summary>The tag, or the set and the id or name, that the property is known by.</summary>
        internal string Id { get; }

        internal string Key
        {
            get { return Id + "/" + DataType; }
        }

        /// <summary>The text a value of this type is saved as in an item file.</summary>
        internal static string ToText(object value)
        {
            if (value is byte[] bytes)
            {
                return Convert.ToBase64String(bytes);
            }
            if (value is DateTime time)
            {
                return time.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Reads back a value saved by ToText.</summary>
        internal object FromText(string text)
        {
            switch (DataType)
            {
                case MapiPropertyType.Binary: return Convert.FromBase64String(text);
                case MapiPropertyType.Boolean: return bool.Parse(text);
                case MapiPropertyType.Integer: return int.Parse(text, CultureInfo.InvariantCulture);
                case MapiPropertyType.Long: return long.Parse(text, CultureInfo.InvariantCulture);
                case MapiPropertyType.SystemTime: return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                default: return text;
            }
        }
    }

    public sealed class ExtendedProperty
    {
        internal ExtendedProperty(ExtendedPropertyDefinition propertyDefinition, object value)
        {
            PropertyDefinition = propertyDefinition;
            Value = value;
        }

        public ExtendedPropertyDefinition PropertyDefinition { get; }

        public object Value { get; }
    }

    /// <summary>
    /// The properties a caller asks for. The stand-in returns every property an object has, so the
    /// properties asked for are not kept.
    /// </summary>
    public sealed class PropertySet
    {
        public static readonly PropertySet FirstClassProperties = new PropertySet(BasePropertySet.FirstClassProperties);

        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties)
        {
            BasePropertySet = basePropertySet;
        }

        public PropertySet(params PropertyDefinitionBase[] additionalProperties)
            : this(BasePropertySet.IdOnly, additionalProperties)
        {
        }

        public BasePropertySet BasePropertySet { get; set; }

        public BodyType? RequestedBodyType { get; set; }

        public void Add(PropertyDefinitionBase property)
        {
        }
    }
}
