/*
 * Serializes objects to XML text and writes or reads that XML through gzip files. CompressToXmlZip
 * serializes with ToXmlStr and gzips the text to a file, and DeCompressXmlToEntity streams such a
 * file back into T.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Serialization;

namespace Common.Util
{
    /// <summary>
    /// XML 序列化（sitemaps.org 站点地图）及 gzip 读写
    /// </summary>
    public static class XmlUtil
    {
        private class Utf8Writer : StringWriter
        {
            /// <summary>
            /// Overriding Encoding makes XmlSerializer declare encoding="utf-8" instead of utf-16;
            /// false leaves out the byte-order mark.
            /// </summary>
            public override Encoding Encoding => new UTF8Encoding(false);
        }

        public static string ToXmlStr(object obj)
        {
            using var writer = new Utf8Writer();
            new XmlSerializer(obj.GetType()).Serialize(writer, obj);
            return writer.ToString();
        }

        /// <summary>
        /// The using declarations dispose in reverse order. The writer flushes into gzip, gzip
        /// writes its trailer, then the file closes; in any other order the archive would be cut
        /// short.
        /// </summary>
        public static void CompressToXmlZip(this object obj, string gzPath)
        {
            using var file = File.Create(gzPath);
            using var gzip = new GZipStream(file, CompressionLevel.Optimal);
            using var writer = new StreamWriter(gzip, new UTF8Encoding(false));
            writer.Write(ToXmlStr(obj));
        }

        public static T DeCompressXmlToEntity<T>(string gzPath)
        {
            using var file = File.OpenRead(gzPath);
            using var gzip = new GZipStream(file, CompressionMode.Decompress);
            // The XML root must match T's XmlRoot name and namespace, or Deserialize throws.
            return (T)new XmlSerializer(typeof(T)).Deserialize(gzip);
        }
    }
}
