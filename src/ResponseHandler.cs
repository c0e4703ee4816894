/*
 * Wraps a result string in a small indented UTF-8 XML document. The root element is named by
 * category and holds one Results element. The document is returned as a new stream.
 */
using System.IO;
using System.Xml;
using System.Text;

namespace BRIRONIX.RFParser.Service
{
    public class ResponseHandler
    {
        public Stream ReturnXmlResponse(string results, string category)
        {
            using (MemoryStream ms = new MemoryStream())
            {                
                XmlWriterSettings _XmlSettings = new XmlWriterSettings();
                _XmlSettings.Encoding = new UTF8Encoding(false);
                _XmlSettings.ConformanceLevel = ConformanceLevel.Document;
                _XmlSettings.Indent = true;

                using (XmlWriter xtw = XmlWriter.Create(ms, _XmlSettings))
                {
                    xtw.WriteStartDocument();

                    xtw.WriteStartElement(category);
                    xtw.WriteElementString("Results", results);
                    xtw.WriteEndElement();

                    xtw.WriteEndDocument();
                    xtw.Flush();
                    xtw.Close();

                    // The writer is closed before ToArray, so all bytes are present. The new
                    // stream is positioned at 0 and stays usable after ms is disposed.
                    return new MemoryStream(ms.ToArray());
                }
            }
        }
    }
}
