using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace BRIRONIX.RFParser.Lib
{
    /// <summary>
    /// Reads the embedded codes (&lt;NAME&gt; or &lt;NAME:value&gt;, one line each) of a
    /// print-to-file document, in document order, and can strip them from the document.
    /// </summary>
    public class RFParser
    {
        // Print files (plain text, PCL, PostScript) are read and written in a single-byte encoding,
        // so no byte but the codes' own changes.
        private static readonly Encoding _Encoding = Encoding.GetEncoding("ISO-8859-1");
        private static readonly Regex _EmCode = new Regex(@"<([A-Za-z0-9_]+)(?::([^>\r\n]*))?>");
        private string _FileName;

        /// <summary>
        /// The document to send; it keeps the job's name, so Watcher and FileProcessor can file it
        /// together with its added documents.
        /// </summary>
        public string ProcessedFileName
        {
            get { return _FileName; }
        }

        public RFParser(string fileName)
        {
            _FileName = fileName;
        }

        /// <summary>
        /// Returns the codes and leaves the document as it is.
        /// </summary>
        public List<EmbeddedCode> GetEmCodesList()
        {
            return ParseEmCodes(File.ReadAllText(_FileName, _Encoding));
        }

        /// <summary>
        /// Returns the codes and rewrites the document without them, so the fax carries no codes.
        /// </summary>
        public List<EmbeddedCode> GetStripEmCodes()
        {
            string text = File.ReadAllText(_FileName, _Encoding);
            List<EmbeddedCode> emCodes = ParseEmCodes(text);
            File.WriteAllText(_FileName, _EmCode.Replace(text, string.Empty), _Encoding);
            return emCodes;
        }

        // Headers are upper-cased for FaxObject's switch; values are trimmed and may hold ':' and '\'.
        private List<EmbeddedCode> ParseEmCodes(string text)
        {
            List<EmbeddedCode> emCodes = new List<EmbeddedCode>();
            foreach (Match m in _EmCode.Matches(text))
            {
                emCodes.Add(new EmbeddedCode()
                {
                    Header = m.Groups[1].Value.ToUpperInvariant(),
                    Value = m.Groups[2].Success ? m.Groups[2].Value.Trim() : null
                });
            }
            return emCodes;
        }
    }
}
