// Stand-in for the EWS Managed API and the Exchange server behind it (see README): an item is an XML
// file in a folder's directory:
//   <Item Subject="..." DeliveryTime="2026-11-02T09:30:00Z"><Body>...</Body><Attachment Name="a.docx">base64</Attachment>
//     <ItemAttachment Name="Fwd: ..." /><Property Id="..." Name="..." Type="String">value</Property></Item>
// ItemAttachment elements are attached items; Property elements hold the extended properties saved by Update.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public class Item : ServiceObject
    {
        private static readonly ExtendedPropertyDefinition s_objEntryId = new ExtendedPropertyDefinition(0x0FFF, MapiPropertyType.Binary);
        private static readonly ExtendedPropertyDefinition s_objInternetMessageId = new ExtendedPropertyDefinition(0x1035, MapiPropertyType.String);
        private static readonly ExtendedPropertyDefinition s_objLastModificationTime = new ExtendedPropertyDefinition(0x3008, MapiPropertyType.SystemTime);
        private static readonly ExtendedPropertyDefinition s_objDeliveryTime = new ExtendedPropertyDefinition(0x0E06, MapiPropertyType.SystemTime);

        private readonly string m_strFile;
        private readonly XDocument m_objDocument;
        private readonly Dictionary<string, object> m_dictStoreProperties = new Dictionary<string, object>();

        private Item(string strFile, string strPathInStore)
        {
            m_strFile = strFile;
            m_objDocument = XDocument.Load(strFile);
            Attachments = Root.Elements().Where(e => e.Name == "Attachment" || e.Name == "ItemAttachment")
                .Select(e => e.Name == "ItemAttachment" ? new ItemAttachment((string)e.Attribute("Name"))
                    : (Attachment)new FileAttachment((string)e.Attribute("Name"), Convert.FromBase64String(e.Value)))
                .ToList();

            m_dictStoreProperties[s_objEntryId.Key] = Encoding.UTF8.GetBytes(strPathInStore);
            m_dictStoreProperties[s_objInternetMessageId.Key] = "<" + Path.GetFileNameWithoutExtension(strFile) + "@" + strPathInStore.Split('/')[0] + ">";
            m_dictStoreProperties[s_objLastModificationTime.Key] = File.GetLastWriteTimeUtc(strFile);
            string strDeliveryTime = (string)Root.Attribute("DeliveryTime");
            if (strDeliveryTime != null)
            {
                m_dictStoreProperties[s_objDeliveryTime.Key] = DateTime.Parse(strDeliveryTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            }
        }

        private XElement Root
        {
            get { return m_objDocument.Root; }
        }

        public string Subject
        {
            get { return (string)Root.Attribute("Subject"); }
        }

        public MessageBody Body
        {
            get { return new MessageBody((string)Root.Element("Body") ?? ""); }
        }

        public bool HasAttachments
        {
            get { return Attachments.Any(); }
        }

        public IEnumerable<Attachment> Attachments { get; }

        /// <summary>The extended properties saved on the item.</summary>
        public IReadOnlyCollection<ExtendedProperty> ExtendedProperties
        {
            get
            {
                return Root.Elements("Property").Select(e =>
                {
                    ExtendedPropertyDefinition definition = ReadDefinition(e);
                    return new ExtendedProperty(definition, definition.FromText(e.Value));
                }).ToList();
            }
        }

        /// <summary>
        /// In this stub propertySet is ignored and the whole file is loaded; in the EWS Managed API
        /// it chooses which properties the server returns.
        /// </summary>
        public static Item Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            return Bind(service, id);
        }

        public static Item Bind(ExchangeService service, ItemId id)
        {
            string strFile = Path.Combine(service.GetMailboxRoot(), id.RelativePath);
            if (!File.Exists(strFile))
            {
                // A missing item throws FileNotFoundException in this stub, where the EWS Managed
                // API throws ServiceResponseException.
                throw new FileNotFoundException("The specified object was not found in the store.");
            }
            return new Item(strFile, service.ImpersonatedUserId.Id + "/" + id.RelativePath.Replace(Path.DirectorySeparatorChar, '/'));
        }

        public void SetExtendedProperty(ExtendedPropertyDefinition extendedPropertyDefinition, object value)
        {
            FindProperty(extendedPropertyDefinition)?.Remove();
            Root.Add(new XElement("Property",
                new XAttribute("Id", extendedPropertyDefinition.Id),
                extendedPropertyDefinition.Name == null ? null : new XAttribute("Name", extendedPropertyDefinition.Name),
                new XAttribute("Type", extendedPropertyDefinition.DataType),
                ExtendedPropertyDefinition.ToText(value)));
        }

        /// <summary>Saves the extended properties set on the item into its file.</summary>
        public void Update(ConflictResolutionMode conflictResolutionMode)
        {
            // In this stub conflictResolutionMode is ignored and the file is simply overwritten,
            // while the EWS Managed API passes it to the server to settle conflicting changes.
            m_objDocument.Save(m_strFile);
        }

        internal override bool TryGetExtendedProperty(ExtendedPropertyDefinition definition, out object value)
        {
            XElement objProperty = FindProperty(definition);
            if (objProperty != null)
            {
                value = definition.FromText(objProperty.Value);
                return true;
            }
            return m_dictStoreProperties.TryGetValue(definition.Key, out value);
        }

        private XElement FindProperty(ExtendedPropertyDefinition definition)
        {
            return Root.Elements("Property").FirstOrDefault(e => ReadDefinition(e).Key == definition.Key);
        }

        private static ExtendedPropertyDefinition ReadDefinition(XElement objProperty)
        {
            MapiPropertyType type = (MapiPropertyType)Enum.Parse(typeof(MapiPropertyType), (string)objProperty.Attribute("Type"));
            return new ExtendedPropertyDefinition((string)objProperty.Attribute("Id"), (string)objProperty.Attribute("Name"), type);
        }
    }

    /// <summary>An item's body; its text is what ToString gives.</summary>
    public sealed class MessageBody
    {
        private readonly string m_strText;

        internal MessageBody(string strText)
        {
            m_strText = strText;
        }

        public override string ToString()
        {
            return m_strText;
        }
    }

    public abstract class Attachment
    {
        internal Attachment(string strName)
        {
            Name = strName;
        }

        public string Name { get; }
    }

    public sealed class FileAttachment : Attachment
    {
        private readonly byte[] m_bytContent;

        internal FileAttachment(string strName, byte[] bytContent)
            : base(strName)
        {
            m_bytContent = bytContent;
        }

        /// <summary>Writes the whole content into the stream in one Write.</summary>
        public void Load(Stream stream)
        {
            stream.Write(m_bytContent, 0, m_bytContent.Length);
        }
    }

    /// <summary>An attached item, such as a forwarded message.</summary>
    public sealed class ItemAttachment : Attachment
    {
        /// <summary>
        /// The stub keeps only the attachment's name, unlike the EWS Managed API, whose
        /// ItemAttachment can load and expose the attached Item.
        /// </summary>
        internal ItemAttachment(string strName)
            : base(strName)
        {
        }
    }
}
