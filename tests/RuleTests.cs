/*
 * Checks the rules that jobs rely on, without running the service. One test writes a Latin-1 temp
 * file and reads it back through RFParser with and without stripping. Another builds FaxObjects
 * from header-only codes after reloading the shared settings. A third parses Sender details
 * strings.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BRIRONIX.RFParser.Lib;
using BRIRONIX.RFParser.Service.Properties;
using Xunit;

namespace BRIRONIX.RFParser.Service.Tests
{
    using RFParser = BRIRONIX.RFParser.Lib.RFParser;

    /// <summary>
    /// The rules the jobs rest on: the code syntax, FaxObject's mapping and Sender's reading.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Latin-1 maps é and ÿ to one byte each, the same encoding RFParser uses, so the bytes
        /// round-trip exactly.
        /// </summary>
        static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        static List<EmbeddedCode> Codes(params string[] headers)
        {
            return headers.Select(h => new EmbeddedCode() { Header = h }).ToList();
        }

        [Fact]
        public void ParserReadsTheCodesAndStripsOnlyTheirText()
        {
            string file = Path.GetTempFileName();
            // Covers lower-case headers, a value with surrounding spaces, \r\n, a code with no
            // value, and a value holding ':' and '\'.
            string text = "Hi \u00e9\u00ff <tofaxnum: 555-1234 >\r\n<cover>\n<ADDDOC2:C:\\docs\\a.pdf>\nEnd";
            File.WriteAllText(file, text, Latin1);

            List<EmbeddedCode> codes = new RFParser(file).GetEmCodesList();
            // GetEmCodesList leaves the file unchanged.
            Assert.Equal(text, File.ReadAllText(file, Latin1));

            List<EmbeddedCode> stripped = new RFParser(file).GetStripEmCodes();
            // Only the <...> text is removed, and the space before it and every line break remain.
            Assert.Equal("Hi \u00e9\u00ff \r\n\n\nEnd", File.ReadAllText(file, Latin1));

            foreach (List<EmbeddedCode> list in new[] { codes, stripped })
            {
                // Headers come back upper-cased, and " 555-1234 " is trimmed to "555-1234".
                Assert.Equal(new[] { "TOFAXNUM", "COVER", "ADDDOC2" }, list.Select(c => c.Header));
                Assert.Equal(new[] { "555-1234", null, "C:\\docs\\a.pdf" }, list.Select(c => c.Value));
            }
            File.Delete(file);
        }

        [Fact]
        public void CodesOverrideTheSettingsAndTheLastCoverCodeWins()
        {
            Settings.Default.Reload();
            // Cover on by default, so each case below shows whether a code overrides the setting.
            Settings.Default["UseDefaultCoverPage"] = true;

            Assert.True(new FaxObject(Codes()).UseDefaultCP);
            Assert.False(new FaxObject(Codes("NOCOVER")).UseDefaultCP);
            // With both codes present, the later one decides.
            Assert.True(new FaxObject(Codes("NOCOVER", "COVER")).UseDefaultCP);
            Assert.False(new FaxObject(Codes("COVER", "NOCOVER")).UseDefaultCP);
        }

        [Fact]
        public void NotifyErrorTurnsOnDefaultNotify()
        {
            Settings.Default.Reload();

            FaxObject fax = new FaxObject(Codes("NOTIFY_ERROR"));
            Assert.True(fax.NotifyFail);
            Assert.False(fax.NotifySuccess);
            Assert.True(fax.UseDefaultNotify);
        }

        [Fact]
        public void SenderSkipsAStrayFirstCharacterAndIsEmptyWithoutUserID()
        {
            // The leading "?" before the XML is skipped.
            Assert.Equal("1002", new Sender("?<UserDetails><UserID>1002</UserID></UserDetails>").UserID);
            // No UserID element gives an empty string rather than null.
            Assert.Equal(string.Empty, new Sender("<UserDetails />").UserID);
        }
    }
}
