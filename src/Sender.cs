/*
 * Pulls the user ID out of a UserDetails XML string, tolerating one stray leading character before
 * the XML.
 */
using System.Xml;

namespace BRIRONIX.RFParser.Service
{
    public class Sender
    {
        private string _UserID;

        public string UserID
        { 
            get { return _UserID; }
        }

        public Sender(string userDetailsXML)
        {
            XmlDocument xmlD = new XmlDocument();
            bool isXml = false;

            try
            {
                xmlD.LoadXml(userDetailsXML);
                isXml = true;
            }
            catch
            {
                isXml = false;
            }

            if (!isXml)
            {
                // This retry drops the first character and is not guarded. If the text still does
                // not parse, or is empty, the exception leaves the constructor.
                xmlD.LoadXml(userDetailsXML.Remove(0, 1));
            }

            try
            {
                // If UserDetails/UserID is absent, the node is null and reading InnerText throws.
                // The catch turns that into an empty ID.
                XmlNode userIDNode = xmlD.SelectSingleNode("UserDetails/UserID");
                _UserID = userIDNode.InnerText;
            }
            catch
            {
                _UserID = string.Empty;
            }
        }
    }
}
