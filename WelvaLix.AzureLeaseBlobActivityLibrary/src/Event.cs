/*
 * Maps one event of an event stream to an Event element, with every field stored as an attribute.
 * XmlSerializer converts between this class and LINQ to XML elements in both directions. ToXml and
 * FromXml are inverses for the attributes declared here, and a property left null is written as no
 * attribute at all.
 */
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace WelvaLix.AzureLeaseBlob.ActivityLibrary
{
    [XmlRoot(ElementName="Event")]
    public class EventP
    {
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }
        [XmlAttribute(AttributeName = "status")]
        public string Status { get; set; }
        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }
        [XmlAttribute(AttributeName = "topic")]
        public string Topic { get; set; }
        [XmlAttribute("key")]
        public string Key { get; set; }
        [XmlAttribute("msg")]
        public string Msg { get; set; }
        [XmlAttribute("trackingId")]
        public string TrackingId { get; set; }
        [XmlAttribute("created")]
        public string Created { get; set; }
        [XmlAttribute("timestamp")]
        public string Timestamp { get; set; }
        [XmlAttribute("timeout")]
        public string Timeout { get; set; }
        [XmlAttribute("ref")]
        public string Ref { get; set; }
        [XmlAttribute("tag")]
        public string Tag { get; set; }
        [XmlAttribute("prev")]
        public string Prev { get; set; }
        [XmlAttribute("next")]
        public string Next { get; set; }
    }

    public static class EventPExtension
    {
        /// <summary>
        /// Joins name and ID with a colon; for example, Name "job" and Id "2.1" give "job:2.1".
        /// </summary>
        public static string FullName(this EventP obj)
        {
            return obj.Name + ":" + obj.Id;
        }
        public static XElement ToXml(this EventP obj)
        {
            var xmlSerializerNamespaces = new XmlSerializerNamespaces();

            // Mapping the empty prefix to the empty namespace keeps the serializer from adding xsi
            // and xsd namespace declarations to the element.
            xmlSerializerNamespaces.Add("", "");

            using (var ms = new MemoryStream())
            {
                var serializer = new XmlSerializer(typeof(EventP));
                serializer.Serialize(ms, obj, xmlSerializerNamespaces);
                // Rewinds the stream so the reader parses the serialized bytes from the start.
                ms.Position = 0;
                using (var r = System.Xml.XmlReader.Create(ms))
                    return XElement.Load(r);
            }
        }
        /// <summary>
        /// The element must be named Event with no namespace, as XmlRoot requires. Unknown
        /// attributes are ignored, and missing ones leave their properties null.
        /// </summary>
        public static EventP FromXml(this XElement element)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(EventP));
            return (EventP)serializer.Deserialize(element.CreateReader());
        }
    }
}
