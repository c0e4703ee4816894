// STAND-IN: this program stands in for the fax server that the RF Parser service sends its faxes to.
// It answers the three SOAP calls of the service's wfApi proxy on a loopback address, and files
// every fax it accepts under <outbox>/<number>/ instead of dialling it.
// Usage: mono FaxServer.exe [prefix] [users file] [outbox folder]
// The users file holds one user a line: name,password,numeric ID.

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;

namespace Stubs
{
    public class FaxServer
    {
        public const string DefaultPrefix = "http://127.0.0.1:8088/fxapi/";
        const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        const string ApiNamespace = "http://tempuri.org/";

        readonly HttpListener _Listener = new HttpListener();
        readonly string _UsersFile;
        readonly string _Outbox;

        public FaxServer(string prefix, string usersFile, string outbox)
        {
            _Listener.Prefixes.Add(prefix);
            _UsersFile = usersFile;
            _Outbox = outbox;
        }

        public static void Main(string[] args)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string prefix = args.Length > 0 ? args[0] : DefaultPrefix;
            FaxServer server = new FaxServer(prefix, args.Length > 1 ? args[1] : Path.Combine(dir, "users.txt"), args.Length > 2 ? args[2] : Path.Combine(dir, "outbox"));
            server.Start();
            Console.WriteLine("Fax server stand-in listening on {0}", prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _Listener.Start();
            Thread thread = new Thread(() =>
            {
                try
                {
                    while (true)
                        Handle(_Listener.GetContext());
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            _Listener.Close();
        }

        // Answers one SOAP call; whatever it throws goes back as a SOAP Fault (HTTP 500).
        void Handle(HttpListenerContext context)
        {
            string method = "?";
            string result;
            bool isFault = false;
            try
            {
                XmlDocument request = new XmlDocument();
                request.Load(context.Request.InputStream);
                XmlElement call = request.DocumentElement["Body", SoapNamespace].ChildNodes.OfType<XmlElement>().First();
                method = call.LocalName;
                if (method == "AuthenticateUser")
                    result = AuthenticateUser(Arg(call, "userName"), Arg(call, "password"));
                else if (method == "GetUserDetails")
                    result = GetUserDetails(Arg(call, "userName"));
                else if (method == "SendMixedMode")
                    result = SendMixedMode(call);
                else
                    throw new InvalidOperationException("Unknown method: " + method);
            }
            catch (Exception ex)
            {
                result = ex.Message;
                isFault = true;
            }
            Console.WriteLine("{0}: {1}{2}", method, isFault ? "Fault: " : "", result);

            context.Response.StatusCode = isFault ? 500 : 200;
            context.Response.ContentType = "text/xml; charset=utf-8";
            using (XmlWriter w = XmlWriter.Create(context.Response.OutputStream))
            {
                w.WriteStartElement("soap", "Envelope", SoapNamespace);
                w.WriteStartElement("Body", SoapNamespace);
                if (isFault)
                {
                    w.WriteStartElement("Fault", SoapNamespace);
                    w.WriteElementString("faultcode", "soap:Server");
                    w.WriteElementString("faultstring", result);
                }
                else
                {
                    w.WriteStartElement(method + "Response", ApiNamespace);
                    w.WriteElementString(method + "Result", ApiNamespace, result);
                }
                w.WriteEndDocument();
            }
            context.Response.Close();
        }

        static string Arg(XmlElement parent, string name)
        {
            XmlElement arg = parent[name, ApiNamespace];
            return arg == null ? string.Empty : arg.InnerText;
        }

        // Each user as { name, password, ID }, read anew at every call.
        string[][] Users()
        {
            return File.ReadAllLines(_UsersFile).Where(l => l.Trim().Length > 0).Select(l => l.Split(',').Select(f => f.Trim()).ToArray()).ToArray();
        }

        string AuthenticateUser(string userName, string password)
        {
            string[] user = Users().FirstOrDefault(u => string.Equals(u[0], userName, StringComparison.OrdinalIgnoreCase) && u[1] == password);
            if (user == null)
                throw new UnauthorizedAccessException("Invalid user name or password.");
            return user[2];
        }

        string GetUserDetails(string userName)
        {
            string[] user = Users().FirstOrDefault(u => string.Equals(u[0], userName, StringComparison.OrdinalIgnoreCase));
            return user == null ? "<UserDetails />" : "<UserDetails><UserID>" + user[2] + "</UserID></UserDetails>";
        }

        // Files the fax under the next number: its documents under their names, and the call's
        // other arguments in record.xml. A fax that can't be sent gets the reason instead.
        string SendMixedMode(XmlElement call)
        {
            string userID = Arg(call, "userID");
            XmlElement[] documents = Items(call, "documents");
            if (!Users().Any(u => u[2] == userID))
                return "Refused: no user has the ID '" + userID + "'";
            if (!Items(call, "recipients").Any(r => Arg(r, "Address").Length > 0))
                return "Refused: no recipient has a fax number";
            if (!documents.Any(d => Arg(d, "Bytes").Length > 0))
                return "Refused: no document has any content";

            Directory.CreateDirectory(_Outbox);
            int number = Directory.GetDirectories(_Outbox).Select(d => { int n; return int.TryParse(Path.GetFileName(d), out n) ? n : 0; }).DefaultIfEmpty(0).Max() + 1;
            string folder = Directory.CreateDirectory(Path.Combine(_Outbox, number.ToString())).FullName;
            foreach (XmlElement document in documents)
            {
                XmlElement bytes = document["Bytes", ApiNamespace];
                if (bytes == null)
                    continue;
                File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(Arg(document, "Name"))), Convert.FromBase64String(bytes.InnerText));
                document.RemoveChild(bytes);
            }
            using (XmlWriter w = XmlWriter.Create(Path.Combine(folder, "record.xml"), new XmlWriterSettings() { Indent = true }))
            {
                call.WriteTo(w);
            }
            return number.ToString();
        }

        static XmlElement[] Items(XmlElement call, string array)
        {
            XmlElement items = call[array, ApiNamespace];
            return items == null ? new XmlElement[0] : items.ChildNodes.OfType<XmlElement>().ToArray();
        }
    }
}
