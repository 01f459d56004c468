/*
 * Holds a message string, a byte payload and a file name, with no logic.
 */
namespace CYRIBEX.Crypto
{
    public class XmlMessage
    {
        public string Message { get; set; }

        public byte[] Data { get; set; }
        
        public string FileName { get; set; }
    }
}
