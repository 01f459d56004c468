/*
 * Parses an XML document rooted at pkiUser into read-only CSPId, KeyName and PublicKey strings,
 * using one shared XmlSerializer. Empty provides an instance with all three set to empty strings.
 */
using System.IO;
using System.Xml.Serialization;


namespace CYRIBEX.Crypto
{
    public sealed class XmlRequest
    {
        [XmlRoot("pkiUser")]
        public class XmlModel
        {
            [XmlElement("CSPId")]
            public string CspId { get; set; }

            [XmlElement("KeyName")]
            public string KeyName { get; set; }

            [XmlElement("PublicKey")]
            public string PublicKey { get; set; }
        }

        private XmlRequest()
        {
            CspId = "";
            KeyName = "";
            PublicKey = "";
        }

        public XmlRequest(byte[] bytes)
        {
            using (var memoryStream = new MemoryStream(bytes))
            {
                // An element missing from the XML leaves the matching model property null, and
                // that null is copied; malformed XML makes Deserialize throw.
                var obj = (XmlModel)Serializer.Deserialize(memoryStream);
                CspId = obj.CspId;
                KeyName = obj.KeyName;
                PublicKey = obj.PublicKey;
            }
        }

        public static XmlRequest Empty { get; } = new XmlRequest();

        public string CspId { get; }
        public string KeyName { get; }
        public string PublicKey { get; }

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(XmlModel));
    }
}
