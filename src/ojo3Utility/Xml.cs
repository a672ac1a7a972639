/*
 * Converts a List<T> to an XML string and back with XmlSerializer. T needs a public parameterless
 * constructor, and only public members round-trip.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ojo3Utility.Common.Data
{
    /// <summary>リストと XML の相互変換</summary>
    public static class Xml
    {
        public static string WriteList<T>(List<T> list)
        {
            using (var sw = new StringWriter())
            {
                new XmlSerializer(typeof(List<T>)).Serialize(sw, list);
                return sw.ToString();
            }
        }

        public static List<T> ReadList<T>(string text)
        {
            // Null or empty text gives an empty list instead of a parse error.
            if (string.IsNullOrEmpty(text)) return new List<T>();
            using (var sr = new StringReader(text))
                return (List<T>)new XmlSerializer(typeof(List<T>)).Deserialize(sr);
        }
    }
}
