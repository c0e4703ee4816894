/*
 * Runs whole jobs through the service against a local FaxServer. Each test gets its own temp
 * folder holding a users file, the service's BaseDirectory and the server's outbox, and the
 * settings point the service at that server. A test drops documents into inbox and polls
 * BaseDirectory for the XML note each job is filed with. It then checks the note's folder, root
 * element and Results text, and what the server wrote under outbox/<number>/. The server numbers
 * faxes from 1 in an empty outbox, so a test's first sent fax is number 1. Dispose stops the
 * server and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using BRIRONIX.RFParser.Service.Properties;
using Stubs;
using Xunit;

// The settings are one static instance, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRIRONIX.RFParser.Service.Tests
{
    /// <summary>
    /// Each job as the program joins it: RFParserService -> Watcher -> FileProcessor -> RFParser ->
    /// FaxObject -> wfApi -> the stand-in fax server on a free loopback port, with BaseDirectory in a
    /// fresh folder.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// record.xml keeps the call element as received, so each argument lookup needs this
        /// namespace.
        /// </summary>
        static readonly XNamespace Api = "http://tempuri.org/";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a folder of its own.
        /// </summary>
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "rfparser-" + Guid.NewGuid().ToString("N"));
        readonly string _Base;
        readonly string _Outbox;
        readonly FaxServer _FaxServer;
        /// <summary>
        /// Notes already returned, so that WaitForNote hands each note out only once.
        /// </summary>
        readonly HashSet<string> _NotesSeen = new HashSet<string>();

        public JobTests()
        {
            _Base = Path.Combine(_Dir, "base");
            _Outbox = Path.Combine(_Dir, "outbox");
            string users = Path.Combine(_Dir, "users.txt");
            Directory.CreateDirectory(_Dir);
            // The password "secret" matches the Password setting below, and 1001 is the user ID
            // the tests expect for the service's own sign-in. jsmith/1002 serves the WHO test.
            File.WriteAllText(users, "rfparser,secret,1001\njsmith,pw,1002\n");

            // Binding to port 0 makes the OS choose a free port. The probe is stopped at once so
            // that the HttpListener can take the port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = string.Format("http://127.0.0.1:{0}/fxapi/", ((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();
            _FaxServer = new FaxServer(url, users, _Outbox);
            _FaxServer.Start();

            // Settings.Default is shared by every test, so Reload drops values that an earlier
            // test set in memory before this test sets its own.
            Settings.Default.Reload();
            Settings.Default["BRIRONIX_RFParser_Service_FXAPI_wfApi"] = url;
            Settings.Default["BaseDirectory"] = _Base;
            Settings.Default["Password"] = "secret";
            // The backup-poller test lowers this to 1. The other tests rely on the watcher alone.
            Settings.Default["BackupProcessorInterval"] = 3600;
        }

        public void Dispose()
        {
            _FaxServer.Stop();
            // The recursive delete removes base, outbox and the users file together.
            Directory.Delete(_Dir, true);
        }

        void StartService()
        {
            // Runs synchronously, so a failed sign-in surfaces as an exception here. The start
            // also creates inbox, so Process must come after it.
            new RFParserService().OnStartConsole(new string[0]);
        }

        // Drops a document into inbox/ and returns the note it is filed with.
        string Process(string name, string text)
        {
            // Needs StartService to have run first, because the start creates inbox.
            File.WriteAllText(Path.Combine(_Base, "inbox", name), text);
            return WaitForNote();
        }

        // The next <guid>.<ext>.xml note filed under BaseDirectory, once it is whole.
        string WaitForNote()
        {
            // 300 passes 100 ms apart allow about 30 seconds before timing out.
            for (int i = 0; i < 300; i++)
            {
                // Searching all subfolders finds notes under both completed/<date> and exception.
                // The outbox's record.xml files sit outside _Base and are never matched.
                foreach (string note in Directory.GetFiles(_Base, "*.xml", SearchOption.AllDirectories).Where(n => !_NotesSeen.Contains(n)))
                {
                    try
                    {
                        // Loading succeeds only once the note is complete XML. A partial file
                        // throws, is not marked seen, and is tried again on the next pass.
                        XElement.Load(note);
                        _NotesSeen.Add(note);
                        return note;
                    }
                    catch (Exception)
                    {
                        // Still being written.
                    }
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("No note was filed");
        }

        static void AssertNote(string note, string folder, string category, string results)
        {
            XElement xml = XElement.Load(note);
            // The folder shows how the job ended, and the root element name gives its category,
            // such as Success, Error or GeneralError.
            Assert.Equal(folder, Path.GetDirectoryName(note));
            Assert.Equal(category, xml.Name.LocalName);
            // Passing null skips the Results check, used for GeneralError, whose text the tests
            // don't fix.
            if (results != null)
                Assert.Equal(results, xml.Element("Results").Value);
        }

        string Completed()
        {
            // Completed jobs go under a folder named for the current local date in yyyyMMdd form.
            return Path.Combine(_Base, "completed", DateTime.Now.ToString("yyyyMMdd"));
        }

        // The job document filed beside its note: "<guid>.txt" for "<guid>.txt.xml".
        static string Document(string note)
        {
            // Drops the trailing ".xml": ".../abc.txt.xml" gives ".../abc.txt".
            return note.Substring(0, note.Length - ".xml".Length);
        }

        // The names of the documents the stand-in got with fax number n.
        string[] Sent(int n)
        {
            // record.xml is left out, and an ordinal sort makes the result independent of the
            // order the directory lists files in.
            return Directory.GetFiles(Path.Combine(_Outbox, n.ToString())).Select(Path.GetFileName).Where(f => f != "record.xml").OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        // One argument of the SendMixedMode call with fax number n, such as "recipients/MsgRecipient/Name".
        string Argument(int n, string path)
        {
            XElement record = XElement.Load(Path.Combine(_Outbox, n.ToString(), "record.xml"));
            // Each path segment is one child step in the tempuri namespace. For
            // "recipients/MsgRecipient/Name" that is record, then recipients, then the first
            // MsgRecipient, then Name. A missing step yields null, and the next step or .Value
            // then throws.
            return path.Split('/').Aggregate(record, (e, name) => e.Element(Api + name)).Value;
        }

        [Fact]
        public void DroppedDocumentIsSentWithoutItsCodesAndFiledUnderCompleted()
        {
            StartService();
            // Each code sits on its own line, so stripping leaves empty lines behind.
            string note = Process("job.txt", "Page one\n<TOFAXNUM:555-1234>\n<TONAME:Jane Doe>\n<TOCOMPANY:Acme>\nPage two\n");

            // Results "1" is the fax number the server returned for this first fax.
            AssertNote(note, Completed(), "Success", "1");
            string document = Document(note);
            // Only the code text is removed and each newline stays. The three code lines therefore
            // become the three extra newlines between "Page one" and "Page two".
            Assert.Equal("Page one\n\n\n\nPage two\n", File.ReadAllText(document));
            // The file the server received matches the stripped document filed beside the note.
            Assert.Equal(File.ReadAllText(document), File.ReadAllText(Path.Combine(_Outbox, "1", Path.GetFileName(document))));
            Assert.Equal("555-1234", Argument(1, "recipients/MsgRecipient/Address"));
            Assert.Equal("Jane Doe", Argument(1, "recipients/MsgRecipient/Name"));
            Assert.Equal("Acme", Argument(1, "recipients/MsgRecipient/CompName"));
            Assert.Equal("1001", Argument(1, "userID"));
            // The job's document was moved out of inbox when it was filed.
            Assert.Empty(Directory.GetFiles(Path.Combine(_Base, "inbox")));

            // Two documents dropped together are each sent with their own content.
            File.WriteAllText(Path.Combine(_Base, "inbox", "a.txt"), "<TOFAXNUM:555-0001>\nAlpha\n");
            File.WriteAllText(Path.Combine(_Base, "inbox", "b.txt"), "<TOFAXNUM:555-0002>\nBeta\n");
            // The two jobs may finish in either order, so both notes are awaited first.
            WaitForNote();
            WaitForNote();
            // Each fax number is matched to its document by the recipient address rather than by
            // order. The expected text keeps the newline of the stripped code line.
            foreach (int n in new[] { 2, 3 })
                Assert.Equal(Argument(n, "recipients/MsgRecipient/Address") == "555-0001" ? "\nAlpha\n" : "\nBeta\n", File.ReadAllText(Directory.GetFiles(Path.Combine(_Outbox, n.ToString()), "*.txt").Single()));
        }

        [Fact]
        public void BackupPollerProcessesDocumentsLeftInInbox()
        {
            // Set before the start so that the backup poller runs every interval.
            Settings.Default["BackupProcessorInterval"] = 1;
            Directory.CreateDirectory(Path.Combine(_Base, "inbox"));
            // Written before the service starts, so both files are already waiting when it begins.
            File.WriteAllText(Path.Combine(_Base, "inbox", "early.txt"), "<TOFAXNUM:555-1234>\nEarly\n");
            // The ADDDOC path names a file that doesn't exist, so this job fails.
            File.WriteAllText(Path.Combine(_Base, "inbox", "missing.txt"), "<TOFAXNUM:555-1234>\n<ADDDOC:" + Path.Combine(_Dir, "missing.pdf") + ">\n");
            StartService();

            // The two notes may arrive in either order, so each is picked out by the folder it is
            // in.
            string[] notes = { WaitForNote(), WaitForNote() };
            // Only early.txt reaches the server, so it is fax 1.
            AssertNote(notes.Single(n => Path.GetDirectoryName(n) == Completed()), Completed(), "Success", "1");
            Assert.Equal("555-1234", Argument(1, "recipients/MsgRecipient/Address"));
            // A job that fails in the poller is filed under exception/ like one from the watcher.
            string failed = notes.Single(n => Path.GetDirectoryName(n) != Completed());
            AssertNote(failed, Path.Combine(_Base, "exception"), "GeneralError", null);
            Assert.True(File.Exists(Document(failed)));
        }

        [Fact]
        public void FailedJobsAreFiledUnderExceptionWithTheReason()
        {
            StartService();
            string exception = Path.Combine(_Base, "exception");

            // With no codes the job fails before any send, and the filed document keeps its text
            // unchanged.
            string note = Process("plain.txt", "No codes here\n");
            AssertNote(note, exception, "Error", "No embedded codes found in document!");
            Assert.Equal("No codes here\n", File.ReadAllText(Document(note)));

            note = Process("nofax.txt", "<TONAME:Jane Doe>\nBody\n");
            // The server returned its refusal as an ordinary result, not a fault, and that text
            // becomes the note's Results.
            AssertNote(note, exception, "Error", "Refused: no recipient has a fax number");
            Assert.True(File.Exists(Document(note)));

            note = Process("missing.txt", "<TOFAXNUM:555-1234>\n<ADDDOC:" + Path.Combine(_Dir, "missing.pdf") + ">\n");
            // A missing ADDDOC file gives a GeneralError.
            AssertNote(note, exception, "GeneralError", null);
            Assert.True(File.Exists(Document(note)));
            // None of the three jobs reached the server, so it never created its outbox.
            Assert.False(Directory.Exists(_Outbox));
        }

        [Fact]
        public void AddDocSendsBothDocumentsAndAddDoc2SendsTheFileInstead()
        {
            StartService();
            string attachment = Path.Combine(_Dir, "attachment.pdf");

            File.WriteAllText(attachment, "%PDF added");
            // ADDDOC sends the attachment together with the job's own document.
            string note = Process("job.txt", "<TOFAXNUM:555-1234>\n<ADDDOC:" + attachment + ">\nLetter\n");
            AssertNote(note, Completed(), "Success", "1");
            string guid = Path.GetFileNameWithoutExtension(Document(note));
            Assert.Equal(new[] { "attachment.pdf", guid + ".txt" }.OrderBy(f => f, StringComparer.Ordinal), Sent(1));
            // The attachment is filed beside the note as <guid>.ADD.pdf and removed from its
            // original place.
            Assert.Equal("%PDF added", File.ReadAllText(Path.Combine(Completed(), guid + ".ADD.pdf")));
            // Two stripped code lines leave "\n\n" before "Letter".
            Assert.Equal("\n\nLetter\n", File.ReadAllText(Document(note)));
            Assert.False(File.Exists(attachment));

            // Rewritten because the previous job moved the attachment away.
            File.WriteAllText(attachment, "%PDF instead");
            note = Process("job2.txt", "<TOFAXNUM:555-1234>\n<ADDDOC2:" + attachment + ">\nLetter\n");
            AssertNote(note, Completed(), "Success", "2");
            guid = Path.GetFileNameWithoutExtension(Document(note));
            // ADDDOC2 sends only the attachment and not the job's document.
            Assert.Equal(new[] { "attachment.pdf" }, Sent(2));
            Assert.Equal("%PDF instead", File.ReadAllText(Path.Combine(_Outbox, "2", "attachment.pdf")));
            // The attachment is still filed as <guid>.ADD.pdf, and the unsent job document is
            // still kept beside its note.
            Assert.True(File.Exists(Path.Combine(Completed(), guid + ".ADD.pdf")));
            Assert.True(File.Exists(Document(note)));

            // With both codes, ADDDOC2's file is sent alone.
            string extra = Path.Combine(_Dir, "extra.pdf");
            File.WriteAllText(extra, "%PDF extra");
            File.WriteAllText(attachment, "%PDF instead");
            note = Process("job3.txt", "<TOFAXNUM:555-1234>\n<ADDDOC:" + extra + ">\n<ADDDOC2:" + attachment + ">\n");
            AssertNote(note, Completed(), "Success", "3");
            // Only one document element is present, so ADDDOC's extra.pdf was not sent.
            Assert.Single(XElement.Load(Path.Combine(_Outbox, "3", "record.xml")).Element(Api + "documents").Elements());
        }

        [Fact]
        public void WhoSendsUnderThatUserAndAnUnknownNameUnderTheSignedInUser()
        {
            StartService();
            // Process waits for each note, so who.txt is fax 1 and nobody.txt is fax 2.
            Process("who.txt", "<TOFAXNUM:555-1234>\n<WHO:jsmith>\n");
            Process("nobody.txt", "<TOFAXNUM:555-1234>\n<WHO:nobody>\n");

            // jsmith's ID from the users file.
            Assert.Equal("1002", Argument(1, "userID"));
            // For an unknown name the server answers "<UserDetails />", and the fax goes under the
            // signed-in user 1001.
            Assert.Equal("1001", Argument(2, "userID"));
        }

        [Fact]
        public void FaxOptionsAndSettingsReachTheSendCall()
        {
            // These settings must be set before the start, like the others.
            Settings.Default["RemoveFirstPage"] = true;
            Settings.Default["OverlayTemplate"] = "letterhead";
            Settings.Default["PlaceFaxesOnHold"] = true;
            Settings.Default["IsRaw"] = true;
            StartService();
            Process("job.txt", "<TOFAXNUM:555-1234>\n<FROMNAME:John Roe>\n<NOTE:Invoice 42>\n<BILLINFO1:ACC-7>\n<BILLINFO2:Matter 9>\n<PRIORITY:5>\n<NOTIFY_OK>\n<COVER>\n");

            Assert.Equal("John Roe", Argument(1, "senderName"));
            Assert.Equal("Invoice 42", Argument(1, "subject"));
            Assert.Equal("ACC-7", Argument(1, "billingCode"));
            Assert.Equal("Matter 9", Argument(1, "tracking/MsgTracking/TrackValue"));
            // PRIORITY:5 travels as the integer argument.
            Assert.Equal("5", Argument(1, "priority"));
            Assert.Equal("true", Argument(1, "isOnHold"));
            Assert.Equal("true", Argument(1, "notifySuccess"));
            // NOTIFY_OK turns on only success notification.
            Assert.Equal("false", Argument(1, "notifyFail"));
            Assert.Equal("true", Argument(1, "useDefaultNotify"));
            // The COVER code sets the default cover page.
            Assert.Equal("true", Argument(1, "useDefaultCP"));
            // The RemoveFirstPage and OverlayTemplate settings reach the job's MsgDocument.
            Assert.Equal("true", Argument(1, "documents/MsgDocument/RemoveFirstPage"));
            Assert.Equal("letterhead", Argument(1, "documents/MsgDocument/OverlayTemplateName"));
            // With these settings the recipient goes as FDATYPE_PHONE.
            Assert.Equal("FDATYPE_PHONE", Argument(1, "recipients/MsgRecipient/AddressType"));
        }

        [Fact]
        public void PreserveCodesInOutputSendsTheCodes()
        {
            Settings.Default["PreserveCodesInOutput"] = true;
            StartService();
            string note = Process("job.txt", "<TOFAXNUM:555-1234>\nBody\n");

            // With PreserveCodesInOutput on, the sent file still holds the code line unchanged.
            Assert.Equal("<TOFAXNUM:555-1234>\nBody\n", File.ReadAllText(Path.Combine(_Outbox, "1", Path.GetFileName(Document(note)))));
        }

        [Fact]
        public void WrongPasswordFailsTheStartAndWatchesNoFolder()
        {
            Settings.Default["Password"] = "wrong";

            // The server answers the wrong password with a Fault, and the start rethrows it as an
            // exception.
            Exception error = Assert.ThrowsAny<Exception>(() => StartService());
            Assert.Contains("Invalid user name or password", error.Message);
            // The start stopped before creating inbox, so no folder is watched.
            Assert.False(Directory.Exists(Path.Combine(_Base, "inbox")));
        }
    }
}
