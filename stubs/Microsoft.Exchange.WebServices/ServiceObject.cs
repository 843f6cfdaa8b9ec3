// Stand-in for the EWS Managed API and the Exchange server behind it (see README): what folders and
// items share.
namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class ServiceObject
    {
        /// <summary>
        /// True and the value when the object has the property with a value of type T; otherwise false and
        /// default(T).
        /// </summary>
        public bool TryGetProperty<T>(PropertyDefinitionBase propertyDefinition, out T propertyValue)
        {
            object value;
            ExtendedPropertyDefinition definition = propertyDefinition as ExtendedPropertyDefinition;
            if (definition != null && TryGetExtendedProperty(definition, out value) && value is T)
            {
                propertyValue = (T)value;
                return true;
            }
            propertyValue = default(T);
            return false;
        }

        internal abstract bool TryGetExtendedProperty(ExtendedPropertyDefinition definition, out object value);
    }
}
