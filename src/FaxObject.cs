/*
 * Builds the settings for one outgoing fax and turns them into FXAPI recipient, document and
 * tracking objects. The constructor first takes defaults from Settings, then applies a list of
 * header/value codes on top, so a code always overrides a setting. After construction the object
 * is only read: the Get methods copy its fields into new FXAPI objects, and GetDocument also loads
 * the attachment file from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BRIRONIX.RFParser.Lib;
using BRIRONIX.RFParser.Service.Properties;
using BRIRONIX.RFParser.Service.FXAPI;

namespace BRIRONIX.RFParser.Service
{
    public class FaxObject
    {
        bool _RemoveFirstPage;
        bool _UseDefaultNotify;
        string _OverlayTemplate;
        
        string _RecipientAddress;
        string _RecipientName;
        string _RecipientCompany;
        string _UserName;
        string _SenderName;
        string _SenderCompany;

        string _Subject;
        string _BillingCode;
        string _TrackingValue;
        /// <summary>
        /// Starts at 100, and the constructor sets it to 100 again; only a PRIORITY code changes
        /// it.
        /// </summary>
        int _Priority = 100;

        bool _IsOnHold;
        bool _NotifySuccess;
        bool _NotifyFail;
        bool _UseDefaultCP;


        public string UserName
        {
            get { return _UserName; }
        }
        public string SenderName
        {
            get { return _SenderName; }
        }
        public string SenderCompName
        {
            get { return _SenderCompany; }
        }
        public string Subject
        {
            get { return _Subject; }
        }
        public string BillingCode
        {
            get { return _BillingCode; }
        }
        public int Priority
        {
            get { return _Priority; }
        }
        public bool IsOnHold
        {
            get { return _IsOnHold; }
        }
        public bool NotifySuccess
        {
            get { return _NotifySuccess; }
        }
        public bool NotifyFail
        {
            get { return _NotifyFail; }
        }
        public bool UseDefaultNotify
        {
            get { return _UseDefaultNotify; }
        }
        public bool UseDefaultCP
        {
            get { return _UseDefaultCP; }
        }
        public bool RemoveFirstPage
        {
            get { return _RemoveFirstPage; }
        }
        public string OverlayTemplate
        {
            get { return _OverlayTemplate; }
        }

        public FaxObject(List<EmbeddedCode> emCodeList)
        {
            _RemoveFirstPage = false;
            _UseDefaultNotify = false;
            _OverlayTemplate = string.Empty;

            _RecipientAddress = string.Empty;
            _RecipientName = string.Empty;
            _RecipientCompany = string.Empty;
            _UserName = string.Empty;
            _SenderName = string.Empty;
            _SenderCompany = string.Empty;
            _Subject = string.Empty;
            _BillingCode = string.Empty;
            _TrackingValue = string.Empty;
            _Priority = 100;
            _IsOnHold = false;
            _NotifySuccess = false;
            _NotifyFail = false;
            _UseDefaultCP = false;

            // These settings overwrite the plain resets above for five fields, so the resets only
            // matter for the fields that Settings does not cover.
            _RemoveFirstPage = Settings.Default.RemoveFirstPage;
            _OverlayTemplate = Settings.Default.OverlayTemplate;
            _UseDefaultNotify = Settings.Default.UseDefaultNotify;
            _UseDefaultCP = Settings.Default.UseDefaultCoverPage;
            _IsOnHold = Settings.Default.PlaceFaxesOnHold;

            // Codes are applied in list order, so a repeated header keeps its last value. For
            // example, COVER followed by NOCOVER leaves _UseDefaultCP false. NOTE and NOTETEXT
            // both write _Subject, so whichever comes later wins. Headers not listed here are
            // ignored, and an empty list leaves the settings defaults in place.
            foreach (EmbeddedCode e in emCodeList)
            {
                switch (e.Header)
                {
                    case "TOFAXNUM":
                        _RecipientAddress = e.Value;
                        break;
                    case "TONAME":
                        _RecipientName = e.Value;
                        break;
                    case "TOCOMPANY":
                        _RecipientCompany = e.Value;
                        break;
                    case "BILLINFO1":
                        _BillingCode = e.Value;
                        break;
                    case "BILLINFO2":
                        _TrackingValue = e.Value;
                        break;
                    case "COVER":
                        _UseDefaultCP = true;
                        break;
                    case "FROMNAME":
                        _SenderName = e.Value;
                        break;
                    case "NOTE":
                        _Subject = e.Value;
                        break;
                    case "NOTETEXT":
                        _Subject = e.Value;
                        break;
                    case "NOCOVER":
                        _UseDefaultCP = false;
                        break;
                    case "WHO":
                        _UserName = e.Value;
                        break;
                    // A notify code turns _UseDefaultNotify on even when the setting is off, and
                    // no code turns it back off.
                    case "NOTIFY_OK":
                        _NotifySuccess = true;
                        _UseDefaultNotify = true;
                        break;
                    case "NOTIFY_ERROR":
                        _NotifyFail = true;
                        _UseDefaultNotify = true;
                        break;
                    case "PRIORITY":
                        // The value must be an integer string, so "5" gives 5. Any other text
                        // makes int.Parse throw, and that exception leaves the constructor.
                        _Priority = int.Parse(e.Value);
                        break;
                }
            }
        }
        /// <summary>
        /// Each call returns a new recipient. The address type is phone when Settings.Default.IsRaw
        /// is true and fax otherwise. The notify address is empty and both RR flags are off,
        /// whatever codes were given.
        /// </summary>
        public MsgRecipient GetRecipient()
        {
            MsgRecipient msgRecipient = new MsgRecipient();
            msgRecipient.Address = _RecipientAddress;
            msgRecipient.Name = _RecipientName;
            msgRecipient.CompName = _RecipientCompany;
            if (Settings.Default.IsRaw)
                msgRecipient.AddressType = BRIRONIX.RFParser.Service.FXAPI.FDATYPE.FDATYPE_PHONE;
            else
                msgRecipient.AddressType = BRIRONIX.RFParser.Service.FXAPI.FDATYPE.FDATYPE_FAX;
            msgRecipient.NotifyAddress = "";
            msgRecipient.IsRRFOn = false;
            msgRecipient.IsRRSOn = false;

            return msgRecipient;
        }
        /// <summary>
        /// The file is read in full at call time. If reading fails, GetFileBytes returns null and
        /// Bytes is null. Name is the last path segment, so "C:\tmp\a.pdf" gives "a.pdf".
        /// </summary>
        public MsgDocument GetDocument(string attachmentFilePath)
        {
            MsgDocument msgDocument = new MsgDocument()
            {
                Bytes = GetFileBytes(attachmentFilePath),
                Name = Path.GetFileName(attachmentFilePath),
                Path = attachmentFilePath,
                RemoveFirstPage = _RemoveFirstPage,
                OverlayTemplateName = _OverlayTemplate
            };
            return msgDocument;
        }
        /// <summary>
        /// The label is always empty, and the value comes from the BILLINFO2 code.
        /// </summary>
        public MsgTracking GetTracking()
        {
            MsgTracking msgTracking = new MsgTracking()
            {
                TrackLabel = "",
                TrackValue = _TrackingValue
            };
            return msgTracking;
        }

        /// <summary>
        /// Returns the whole file as bytes. Its size is taken from FileInfo, not from the stream.
        /// Any exception, such as a missing file, is written to the console and gives null instead
        /// of being thrown.
        /// </summary>
        protected byte[] GetFileBytes(string _FileName)
        {
            byte[] bytes = null;

            try
            {
                using (FileStream fs = new FileStream(_FileName, FileMode.Open, FileAccess.Read))
                {
                    BinaryReader br = new BinaryReader(fs);

                    // Get length of file
                    var _FileInfo = new System.IO.FileInfo(_FileName);
                    long numBytes = _FileInfo.Length;

                    // read data in to byte array
                    bytes = br.ReadBytes((int)numBytes);

                    br.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("Error processing FileBytes: {0}", ex.ToString()));
            }

            return bytes;
        }
    }
}
