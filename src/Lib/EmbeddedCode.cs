namespace BRIRONIX.RFParser.Lib
{
    /// <summary>
    /// One embedded code of a document: &lt;TOFAXNUM:555-1234&gt; has Header "TOFAXNUM" and Value
    /// "555-1234"; a code without a value, such as &lt;COVER&gt;, leaves Value null.
    /// </summary>
    public class EmbeddedCode
    {
        public string Header { get; set; }
        public string Value { get; set; }
    }
}
