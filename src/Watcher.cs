/*
 * Turns files dropped into an inbox folder into fax jobs. Each file is moved to a temp folder and
 * parsed for embedded codes, then built into a FaxObject with recipient, documents and tracking,
 * and sent through the wfApi SendMixedMode call. Two paths feed the same job steps: the
 * FileSystemWatcher Created event handles one file per event, and a System.Timers.Timer runs
 * PollProcessor, which sweeps all matching files still in the inbox. Both paths take the lock on
 * _BackupTimer because they share the parser, file name, reply stream and timing fields.
 * StartWatcher must run first to create the folders and arm both triggers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;

using log4net;
using log4net.Config;
using BRIRONIX.RFParser.Lib;
using BRIRONIX.RFParser.Service.FXAPI;

namespace BRIRONIX.RFParser.Service
{
    using RFParser = BRIRONIX.RFParser.Lib.RFParser;

	/// <summary>
	/// The public surface is the constructor, StartWatcher and StopWatcher; the two protected
	/// handlers run on threads raised by the watcher and the timer, not on the caller's thread.
	/// </summary>
	public class Watcher
	{
		/// <summary>
		/// Armed only by StartWatcher; until then it has no path and raises no events.
		/// </summary>
		FileSystemWatcher _Watcher = new FileSystemWatcher();
        /// <summary>
        /// One instance serves every job, both for the sender lookup by user name and for the send
        /// itself.
        /// </summary>
        wfApi _Api = new wfApi();
        /// <summary>
        /// Builds the XML reply stream that goes with each job's file to its final folder, for
        /// success, send error, missing codes and any exception alike.
        /// </summary>
        ResponseHandler _ResponseHandler = new ResponseHandler();
        /// <summary>
        /// Besides driving the backup sweep, this timer object is the lock that keeps the event
        /// path, the sweep and StopWatcher from running at the same time.
        /// </summary>
        System.Timers.Timer _BackupTimer = new System.Timers.Timer();
        /// <summary>
        /// Static, so every Watcher writes to one log4net logger; most messages are also echoed to
        /// the console.
        /// </summary>
        protected static readonly ILog Log = LogManager.GetLogger(typeof(RFParserService));
        
		/// <summary>
		/// Replaced by a new parser for each job; its ProcessedFileName names the main document and
		/// is the base name for renaming the extra file.
		/// </summary>
		RFParser _RFParser;
        String _InboxFolder;		
        String _TempFolder;       
        String _CompletedFolder;
        String _ExceptionFolder;
        String _UnauthorizedFolder;
        String _UserID;
        /// <summary>
        /// Path of the current job's file as returned by MoveTemp, which is what the parser reads.
        /// </summary>
        String _FileName;
        /// <summary>
        /// Holds the XML reply of the latest job whatever its outcome; it is overwritten before
        /// each final move and not read anywhere else in this class.
        /// </summary>
        Stream _ExceptionDetails;
        /// <summary>
        /// Read once in the constructor: false takes the codes with GetStripEmCodes, true with
        /// GetEmCodesList, so a changed setting only applies to a new Watcher.
        /// </summary>
        Boolean _PreserveCodesInOutput;
        /// <summary>
        /// Set at the start and end of each job; the logged value is whole seconds because the cast
        /// truncates, e.g. 2.9 s is logged as 2.
        /// </summary>
        DateTime _StartTime;
        DateTime _EndTime;

		/// <summary>
		/// Only builds paths and reads settings; no folder is touched until StartWatcher. For
		/// baseDirectory C:\RF the inbox is C:\RF\inbox, and likewise temp, completed, exception
		/// and unauthorized. userID is the default sender for every job.
		/// </summary>
		public Watcher(String baseDirectory, String userID)
		{
            _InboxFolder = Path.Combine(baseDirectory, "inbox");
            _TempFolder = Path.Combine(baseDirectory, "temp");
            _CompletedFolder = Path.Combine(baseDirectory, "completed");
            _ExceptionFolder = Path.Combine(baseDirectory, "exception");
            _UnauthorizedFolder = Path.Combine(baseDirectory, "unauthorized");
            _RFParser = new RFParser(_FileName);
            _UserID = userID;
            _PreserveCodesInOutput = BRIRONIX.RFParser.Service.Properties.Settings.Default.PreserveCodesInOutput;
		}
		
		/// <summary>
		/// Creates whichever of the five folders is missing, then arms the watcher on the inbox for
		/// fileMask and starts the backup timer; call it once, before files are expected.
		/// </summary>
		public void StartWatcher(String fileMask)
        {
            if (!Directory.Exists(_InboxFolder))
                Directory.CreateDirectory(_InboxFolder);

            if (!Directory.Exists(_TempFolder))
                Directory.CreateDirectory(_TempFolder);

            if (!Directory.Exists(_CompletedFolder))
                Directory.CreateDirectory(_CompletedFolder);

            if (!Directory.Exists(_ExceptionFolder))
                Directory.CreateDirectory(_ExceptionFolder);

            if (!Directory.Exists(_UnauthorizedFolder))
                Directory.CreateDirectory(_UnauthorizedFolder);

            // Filter, handler and Path are all set before EnableRaisingEvents, so no Created event
            // can fire before the handler is attached.
            _Watcher.Filter = fileMask;
            _Watcher.Created += new FileSystemEventHandler(Watcher_FileCreated);
			_Watcher.Path = _InboxFolder;
			_Watcher.EnableRaisingEvents = true;
            // The setting is in seconds and Interval takes milliseconds, so 60 gives 60000 ms
            // between sweeps; a setting of 0 yields an Interval of 0, which the timer rejects with
            // an exception.
            _BackupTimer.Interval = Properties.Settings.Default.BackupProcessorInterval * 1000;
            _BackupTimer.Elapsed += new System.Timers.ElapsedEventHandler(BackupTimer_Elapsed);
            _BackupTimer.Enabled = true;
            Console.WriteLine("File Monitoring Activated...");
            Log.Info("File Monitor Activated...");
		}

        /// <summary>
        /// Stops new Created events at once; the timer is disabled under the lock, so this call
        /// waits for any running job or sweep to finish first.
        /// </summary>
        public void StopWatcher()
        {
            _Watcher.EnableRaisingEvents = false;
            lock (_BackupTimer)
            {
                _BackupTimer.Enabled = false;
            }
        }
		
		/// <summary>
		/// Handles one new inbox file per event: move it to temp and parse its codes, fail to the
		/// exception folder if there are none, resolve the sender, pack recipient, documents and
		/// tracking, send, rename any extra file in temp, then move the job by the send result. Any
		/// exception along the way sends the file to the exception folder with a GeneralError
		/// reply.
		/// </summary>
		protected void Watcher_FileCreated(object source, FileSystemEventArgs e)
		{
            // One job at a time: the jobs share the parser, file name, note and timing fields with the
            // backup processor, which takes the same lock.
            lock (_BackupTimer)
            {
                // The Created event fires when the file appears, which can be before its writer
                // has finished; this pause gives the writer a moment before the file is moved.
                Thread.Sleep(250);
                // Timing starts after the pause, so the logged seconds cover the job from the temp
                // move to the final move.
                _StartTime = DateTime.Now;

                Console.WriteLine(Environment.NewLine);
                Log.Info(Environment.NewLine);

                Console.WriteLine("---- New Job Detected : [{0}] ----", Path.GetFileName(e.FullPath));
                Log.Info(String.Format("---- New Job Detected: [{0}] ----", Path.GetFileName(e.FullPath))); 
            
                // Built on the inbox path; its Move calls carry the file to temp and then to its
                // final folder.
                FileProcessor fileProc = new FileProcessor(e.FullPath);
            
                try
                {                             
                    // The parser must be built from the path MoveTemp returns, so this move has to
                    // come first.
                    _FileName = fileProc.MoveTemp(_TempFolder);
                    _RFParser = new RFParser(_FileName);
                
                    Console.WriteLine("Parsing embedded codes...");
                    Log.Info("Parsing embedded codes...");
                    
                    List<EmbeddedCode> listEmCodes = new List<EmbeddedCode>();            
                    if (_PreserveCodesInOutput == false)
                        listEmCodes = _RFParser.GetStripEmCodes();
                    else
                        listEmCodes = _RFParser.GetEmCodesList();
                    
                    // With no codes there is nothing to address the fax, so the file goes to the
                    // exception folder and the handler returns early, releasing the lock; no time
                    // is logged for this case.
                    if (listEmCodes.Count == 0)
                    {
                        _ExceptionDetails = _ResponseHandler.ReturnXmlResponse("No embedded codes found in document!", "Error");
                        Console.WriteLine("Error: No Embedded Codes in document");
                        fileProc.MoveException(_ExceptionFolder, _ExceptionDetails);
                        return;
                    }
                    else
                    {
                        Console.WriteLine("Found ({0}) embedded codes in document", listEmCodes.Count);
                        Log.Info(String.Format("Found ({0}) embedded codes in document", listEmCodes.Count));
                    }
                               
                    // From here on every fax field comes from this FaxObject built from the codes.
                    FaxObject faxObject = new FaxObject(listEmCodes);
                    // WHO sends this job alone under another user; the next job starts from the signed-in user again.
                    String userID = _UserID;
                
                    // A non-empty UserName asks the API for that user's details; the result
                    // replaces _UserID only if Sender yields a UserID that parses as a long, e.g.
                    // "1042" is used while "" or "abc" keeps _UserID.
                    if (!String.IsNullOrEmpty(faxObject.UserName))
                    {                    
                        String userDetails = _Api.GetUserDetails(2001, faxObject.UserName);
                        Sender sender = new Sender(userDetails);
                                       
                        if (!String.IsNullOrEmpty(sender.UserID))
                        {
                            long lngUserID = 0;
                            if (long.TryParse(sender.UserID, out lngUserID))
                            {
                                userID = sender.UserID;
                            }
                        }
                    }

                    // One recipient per job, taken from the codes, so each fax goes to exactly one
                    // address.
                    MsgRecipient[] packedRecipientArray = new MsgRecipient[1];
                    packedRecipientArray[0] = faxObject.GetRecipient(); 
                    Console.WriteLine("RecpName: " + packedRecipientArray[0].Name);
                    Console.WriteLine("RecpFax: " + packedRecipientArray[0].Address);
                    Console.WriteLine("RecpAddressType: " + packedRecipientArray[0].AddressType);
                    Log.Info("RecpName: " + packedRecipientArray[0].Name);
                    Log.Info("RecpFax: " + packedRecipientArray[0].Address);
                    Log.Info("RecpAddressType: " + packedRecipientArray[0].AddressType);

                    EmbeddedCode ecAddDoc = new EmbeddedCode();
                    String addFilePath = String.Empty;

                    EmbeddedCode ecAddDoc2 = new EmbeddedCode();
                    String addDoc2FilePath = String.Empty;

                    // Starts at 1 for the main document and becomes 2 once an ADDDOC code is
                    // found.
                    int documentCount = 1;

                    #region Add Doc                
                    try
                    {
                        // Last throws when no code has this header, so the catch below is the
                        // not-found path and leaves the EmbeddedCode created above in place; with
                        // several ADDDOC codes only the last one counts.
                        ecAddDoc = listEmCodes.Last(s => s.Header == "ADDDOC");
                        if (ecAddDoc != null)
                            documentCount++;

                        Console.WriteLine("Additional Document Found: {0}", ecAddDoc.Value);
                        Log.Info(String.Format("Additional Document Found: {0}", ecAddDoc.Value));
                    }
                    catch
                    {
                        Console.WriteLine("No additional document/attachment found...");
                        Log.Info("No additional document/attachment found...");
                    }
                    #endregion

                    #region Add Doc2
                    try
                    {
                        // Same pattern for ADDDOC2: the last match wins and no match lands in the
                        // catch.
                        ecAddDoc2 = listEmCodes.Last(s => s.Header == "ADDDOC2");
                        Console.WriteLine("Replacement Document Found: {0}", ecAddDoc2.Value);
                        Log.Info(String.Format("Replacement Document Found: {0}", ecAddDoc2.Value));
                    }
                    catch
                    {
                        Console.WriteLine("No replacement document/attachment found...");
                        Log.Info("No replacement document/attachment found...");
                    }
                    #endregion

                    // ADDDOC2 sends its file alone, so an ADDDOC beside it takes no slot.
                    MsgDocument[] packedDocumentArray = new MsgDocument[ecAddDoc2.Value != null ? 1 : documentCount];
                
                    // Worked cases: codes ADDDOC and ADDDOC2 give a one-slot array holding the
                    // ADDDOC2 file; ADDDOC alone gives two slots, the processed main file then the
                    // extra file; neither gives one slot with the processed main file. The ADDDOC2
                    // branch logs no document details.
                    if (ecAddDoc2.Value != null)
                    {
                        addDoc2FilePath = fileProc.MoveAddDoc(_TempFolder, ecAddDoc2.Value);                    
                        packedDocumentArray[0] = faxObject.GetDocument(addDoc2FilePath);
                    }
                    else if (ecAddDoc.Value != null)
                    {
                        // The main document is read from the parser's ProcessedFileName.
                        packedDocumentArray[0] = faxObject.GetDocument(_RFParser.ProcessedFileName);
                        Console.WriteLine("DocName: {0}", packedDocumentArray[0].Name);
                        Console.WriteLine("RemoveFirstPage: {0}", packedDocumentArray[0].RemoveFirstPage);
                        Console.WriteLine("DocSize: {0} bytes", packedDocumentArray[0].Bytes.Length);
                        Log.Info(String.Format("DocName: {0}", packedDocumentArray[0].Name));
                        Log.Info(String.Format("RemoveFirstPage: {0}", packedDocumentArray[0].RemoveFirstPage));
                        Log.Info(String.Format("DocSize: {0} bytes", packedDocumentArray[0].Bytes.Length));

                        // MoveAddDoc takes the temp folder and the ADDDOC value and returns the
                        // path packed as the second document; the path is kept so the file can be
                        // renamed after the send.
                        addFilePath = fileProc.MoveAddDoc(_TempFolder, ecAddDoc.Value);

                        packedDocumentArray[1] = faxObject.GetDocument(addFilePath);
                        Console.WriteLine("DocName: {0}", packedDocumentArray[1].Name);
                        Console.WriteLine("RemoveFirstPage: {0}", packedDocumentArray[1].RemoveFirstPage);
                        Console.WriteLine("DocSize: {0} bytes", packedDocumentArray[1].Bytes.Length);
                        Log.Info(String.Format("DocName: {0}", packedDocumentArray[1].Name));
                        Log.Info(String.Format("RemoveFirstPage: {0}", packedDocumentArray[1].RemoveFirstPage));
                        Log.Info(String.Format("DocSize: {0} bytes", packedDocumentArray[1].Bytes.Length));
                    }
                    else
                    {
                        packedDocumentArray[0] = faxObject.GetDocument(_RFParser.ProcessedFileName);
                        Console.WriteLine("DocName: {0}", packedDocumentArray[0].Name);
                        Console.WriteLine("RemoveFirstPage: {0}", packedDocumentArray[0].RemoveFirstPage);
                        Console.WriteLine("DocSize: {0} bytes", packedDocumentArray[0].Bytes.Length);
                        Log.Info(String.Format("DocName: {0}", packedDocumentArray[0].Name));
                        Log.Info(String.Format("RemoveFirstPage: {0}", packedDocumentArray[0].RemoveFirstPage));
                        Log.Info(String.Format("DocSize: {0} bytes", packedDocumentArray[0].Bytes.Length));
                    }

                    // One tracking entry per job, built from the codes.
                    MsgTracking[] packedTrackingArray = new MsgTracking[1];
                    packedTrackingArray[0] = faxObject.GetTracking();     
                
                    // The send runs under userID, which is either the resolved sender or _UserID;
                    // the two String.Empty arguments are passed as fixed values on every send.
                    String fxResult = _Api.SendMixedMode(userID, faxObject.SenderName, faxObject.SenderCompName, faxObject.Subject, String.Empty, faxObject.BillingCode, faxObject.Priority, String.Empty, faxObject.IsOnHold, faxObject.NotifySuccess, faxObject.NotifyFail, faxObject.UseDefaultNotify, faxObject.UseDefaultCP, packedDocumentArray, packedRecipientArray, packedTrackingArray);
                    long longResult = 0;
                    // Success is judged only by whether the reply parses as a long: "58213" counts
                    // as sent, while any other text, such as an error message, counts as a
                    // failure.
                    Boolean isSuccess = long.TryParse(fxResult, out longResult);

                    String result = String.Empty;
                    // At most one of addFilePath and addDoc2FilePath is set, as they come from
                    // exclusive branches; it is renamed in temp after the main document, e.g. main
                    // job.tif and extra x.pdf give job.ADD.pdf. The rename runs whatever the send
                    // result, and File.Move throws if that name already exists, which sends the
                    // job to the general error path after the fax has gone.
                    if (!String.IsNullOrEmpty(addFilePath))
                    {
                        result = Path.Combine(_TempFolder, Path.GetFileNameWithoutExtension(_RFParser.ProcessedFileName) + ".ADD" + Path.GetExtension(addFilePath));
                        File.Move(addFilePath, result);
                    }

                    if (!String.IsNullOrEmpty(addDoc2FilePath))
                    {
                        result = Path.Combine(_TempFolder, Path.GetFileNameWithoutExtension(_RFParser.ProcessedFileName) + ".ADD" + Path.GetExtension(addDoc2FilePath));
                        File.Move(addDoc2FilePath, result);
                    }
                
                    // Both outcomes carry fxResult in the XML reply, tagged Success or Error.
                    if (isSuccess == true)
                    {
                        _ExceptionDetails = _ResponseHandler.ReturnXmlResponse(fxResult, "Success");
                        fileProc.MoveComplete(_CompletedFolder, _ExceptionDetails);
                        Console.WriteLine("Send Fax Results: {0}", fxResult);
                        Log.Info(String.Format("Send Fax Results: {0}", fxResult));
                    }
                    else
                    {
                        _ExceptionDetails = _ResponseHandler.ReturnXmlResponse(fxResult, "Error");
                        fileProc.MoveException(_ExceptionFolder, _ExceptionDetails);
                        Console.WriteLine("Error Sending Fax: {0}", fxResult);
                        Log.Info(String.Format("Error Sending Fax: {0}", fxResult));
                    }
                
                    _EndTime = DateTime.Now;
                    TimeSpan timeTaken = _EndTime - _StartTime;
                    Console.WriteLine("Time taken to process document: {0} secs", (int)timeTaken.TotalSeconds);
                    Log.Info(String.Format("Time taken to process document: {0} secs", (int)timeTaken.TotalSeconds));
                }
                catch (Exception err)
                {
                    // Any exception from parsing, lookup, packing, sending or renaming ends here;
                    // its message goes into a GeneralError reply and the job's file is handed to
                    // MoveException.
                    _ExceptionDetails = _ResponseHandler.ReturnXmlResponse(err.Message, "GeneralError");
                    fileProc.MoveException(_ExceptionFolder, _ExceptionDetails);

                    Console.WriteLine("General Error: " + err.Message + Environment.NewLine);
                    Log.Error(err.Message + Environment.NewLine);
                
                    _EndTime = DateTime.Now;
                    TimeSpan timeTaken = _EndTime - _StartTime;
                    Console.WriteLine("Time taken to process document: {0} secs", (int)timeTaken.TotalSeconds);
                    Log.Info(String.Format("Time taken to process document: {0} secs", (int)timeTaken.TotalSeconds));
                }            
            }
        }
        
        /// <summary>
        /// Runs on a timer thread; the lock makes the sweep wait for any event-driven job, and a
        /// second elapsed event cannot start a sweep while one is running.
        /// </summary>
        protected void BackupTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (_BackupTimer)
            {
                PollProcessor();
            }
        }
        
        /// <summary>
        /// Sweeps the inbox with the same job steps as Watcher_FileCreated, one file after another,
        /// so files the watcher did not handle still get sent. It relies on the caller holding the
        /// lock on _BackupTimer.
        /// </summary>
        protected void PollProcessor()
        {            	
            Console.WriteLine("Backup Processor activated...");
            Log.Info("Backup Processor activated...");
            // The timer is stopped for the whole sweep and restarted at the end, so sweep time
            // does not count toward the next interval.
            _BackupTimer.Stop();

            Thread.Sleep(500);            
            
            // Poll Inbox For Files
            String[] files = Directory.GetFiles(_InboxFolder, Properties.Settings.Default.FileMask, SearchOption.TopDirectoryOnly);
            
            // The sweep lists the top folder only, using the FileMask setting rather than the mask
            // given to StartWatcher, so both paths pick the same files only if StartWatcher was
            // passed that setting.
            foreach (String FileName in files)
            {
                // Same short pause as the event path, once per file before it is moved.
                Thread.Sleep(250);

                _StartTime = DateTime.Now;
                Console.WriteLine("---- New Job Detected ----");
                Console.WriteLine("---- {0} ----", Path.GetFileName(FileName));
                Log.Info("---- New Job Detected ----");
                Log.Info(String.Format("---- {0} ----", Path.GetFileName(FileName)));
                // Each file gets its own FileProcessor and try block, so a failing file goes to
                // the exception folder and the sweep carries on with the next one.
                FileProcessor fileProc = new FileProcessor(FileName);
                try                
                {
                    _FileName = fileProc.MoveTemp(_TempFolder);
                    _RFParser = new RFParser(_FileName);

                    Console.WriteLine("Parsing embedded codes...");
                    Log.Info("Parsing embedded codes...");

                    List<EmbeddedCode> listEmCodes = new List<EmbeddedCode>();
                    if (_PreserveCodesInOutput == false)
                        listEmCodes = _RFParser.GetStripEmCodes();
                    else
                        listEmCodes = _RFParser.GetEmCodesList();

                    if (listEmCodes.Count == 0)
                    {
                        _ExceptionDetails = _ResponseHandler.ReturnXmlResponse("No embedded codes found in document!", "Error");
                        Console.WriteLine("Error: No Embedded Codes in document");
                        fileProc.MoveException(_ExceptionFolder, _ExceptionDetails);
                        // continue moves on to the next file rather than ending the sweep, so the
                        // timer is still restarted at the end.
                        continue;
                    }
                    else
                    {
                        Console.WriteLine("Found ({0}) embedded codes in document", listEmCodes.Count);
                        Log.Info(String.Format("Found ({0}) embedded codes in document", listEmCodes.Count));
                    }

                    FaxObject faxObject = new FaxObject(listEmCodes);
                    // WHO sends this job alone under another user; the next job starts from the signed-in user again.
                    String userID = _UserID;

                    if (!String.IsNullOrEmpty(faxObject.UserName))
                    {
                        // Same lookup as the event path: only a UserID that parses as a long
                        // replaces _UserID for this file.
                        String userDetails = _Api.GetUserDetails(2001, faxObject.UserName);
                        Sender sender = new Sender(userDetails);

                        if (!String.IsNullOrEmpty(sender.UserID))
                        {
                            long lngUserID = 0;
                            if (long.TryParse(sender.UserID, out lngUserID))
                            {
                                userID = sender.UserID;
                            }
                        }
                    }

                    MsgRecipient[] packedRecipientArray = new MsgRecipient[1];
                    packedRecipientArray[0] = faxObject.GetRecipient();
                    Console.WriteLine("RecpName: " + packedRecipientArray[0].Name);
                    Console.WriteLine("RecpFax: " + packedRecipientArray[0].Address);
                    Console.WriteLine("RecpAddressType: " + packedRecipientArray[0].AddressType);
                    Log.Info("RecpName: " + packedRecipientArray[0].Name);
                    Log.Info("RecpFax: " + packedRecipientArray[0].Address);
                    Log.Info("RecpAddressType: " + packedRecipientArray[0].AddressType);

                    EmbeddedCode ecAddDoc = new EmbeddedCode();
                    String addFilePath = String.Empty;

                    EmbeddedCode ecAddDoc2 = new EmbeddedCode();
                    String addDoc2FilePath = String.Empty;

                    int documentCount = 1;

                    #region Add Doc
                    try
                    {
                        // As in the event path, Last throws when no ADDDOC code exists and the
                        // catch is the not-found case.
                        ecAddDoc = listEmCodes.Last(s => s.Header == "ADDDOC");
                        if (ecAddDoc != null)
                            documentCount++;

                        Console.WriteLine("Additional Document Found: {0}", ecAddDoc.Value);
                        Log.Info(String.Format("Additional Document Found: {0}", ecAddDoc.Value));
                    }
                    catch
                    {
                        Console.WriteLine("No additional document/attachment found...");
                        Log.Info("No additional document/attachment found...");
                    }
                    #endregion

                    #region Add Doc2
                    try
                    {
                        ecAddDoc2 = listEmCodes.Last(s => s.Header == "ADDDOC2");
                        Console.WriteLine("Replacement Document Found: {0}", ecAddDoc2.Value);
                        Log.Info(String.Format("Replacement Document Found: {0}", ecAddDoc2.Value));
                    }
                    catch
                    {
                        Console.WriteLine("No replacement document/attachment found...");
                        Log.Info("No replacement document/attachment found...");
                    }
                    #endregion

                    // ADDDOC2 sends its file alone, so an ADDDOC beside it takes no slot.
                    MsgDocument[] packedDocumentArray = new MsgDocument[ecAddDoc2.Value != null ? 1 : documentCount];

                    // Same three-way split as the event path: ADDDOC2 alone fills one slot, ADDDOC
                    // adds a second slot, neither leaves only the processed main file.
                    if (ecAddDoc2.Value != null)
                    {
                        addDoc2FilePath = fileProc.MoveAddDoc(_TempFolder, ecAddDoc2.Value);
                        packedDocumentArray[0] = faxObject.GetDocument(addDoc2FilePath);
                    }
                    else if (ecAddDoc.Value != null)
                    {
                        packedDocumentArray[0] = faxObject.GetDocument(_RFParser.ProcessedFileName);
                        Console.WriteLine("DocName: {0}", packedDocumentArray[0].Name);
                        Console.WriteLine("RemoveFirstPage: {0}", packedDocumentArray[0].RemoveFirstPage);
                        Console.WriteLine("DocSize: {0} bytes", packedDocumentArray[0].Bytes.Length);
                        Log.Info(String.Format("DocName: {0}", packedDocumentArray[0].Name));
                        Log.Info(String.Format("RemoveFirstPage: {0}", packedDocumentArray[0].RemoveFirstPage));
                        Log.Info(String.Format("DocSize: {0} bytes", packedDocumentArray[0].Bytes.Length));

                        addFilePath = fileProc.MoveAddDoc(_TempFolder, ecAddDoc.Value);

                        packedDocumentArray[1] = faxObject.GetDocument(addFilePath);
                        Console.WriteLine("DocName: {0}", packedDocumentArray[1].Name);
                        Console.WriteLine("RemoveFirstPage: {0}", packedDocumentArray[1].RemoveFirstPage);
                        Console.WriteLine("DocSize: {0} bytes", packedDocumentArray[1].Bytes.Length);
                        Log.Info(String.Format("DocName: {0}", packedDocumentArray[1].Name));
                        Log.Info(String.Format("RemoveFirstPage: {0}", packedDocumentArray[1].RemoveFirstPage));
                        Log.Info(String.Format("DocSize: {0} bytes", packedDocumentArray[1].Bytes.Length));
                    }
                    else
                    {
                        packedDocumentArray[0] = faxObject.GetDocument(_RFParser.ProcessedFileName);
                        Console.WriteLine("DocName: {0}", packedDocumentArray[0].Name);
                        Console.WriteLine("RemoveFirstPage: {0}", packedDocumentArray[0].RemoveFirstPage);
                        Console.WriteLine("DocSize: {0} bytes", packedDocumentArray[0].Bytes.Length);
                        Log.Info(String.Format("DocName: {0}", packedDocumentArray[0].Name));
                        Log.Info(String.Format("RemoveFirstPage: {0}", packedDocumentArray[0].RemoveFirstPage));
                        Log.Info(String.Format("DocSize: {0} bytes", packedDocumentArray[0].Bytes.Length));
                    }

                    MsgTracking[] packedTrackingArray = new MsgTracking[1];
                    packedTrackingArray[0] = faxObject.GetTracking();

                    // Same send and same success rule as the event path: a reply that parses as a
                    // long counts as sent.
                    String fxResult = _Api.SendMixedMode(userID, faxObject.SenderName, faxObject.SenderCompName, faxObject.Subject, String.Empty, faxObject.BillingCode, faxObject.Priority, String.Empty, faxObject.IsOnHold, faxObject.NotifySuccess, faxObject.NotifyFail, faxObject.UseDefaultNotify, faxObject.UseDefaultCP, packedDocumentArray, packedRecipientArray, packedTrackingArray);
                    long longResult = 0;
                    Boolean isSuccess = long.TryParse(fxResult, out longResult);

                    String result = String.Empty;
                    // Same rename in temp to the main document's name plus .ADD and the extra
                    // file's extension.
                    if (!String.IsNullOrEmpty(addFilePath))
                    {
                        result = Path.Combine(_TempFolder, Path.GetFileNameWithoutExtension(_RFParser.ProcessedFileName) + ".ADD" + Path.GetExtension(addFilePath));
                        File.Move(addFilePath, result);
                    }

                    if (!String.IsNullOrEmpty(addDoc2FilePath))
                    {
                        result = Path.Combine(_TempFolder, Path.GetFileNameWithoutExtension(_RFParser.ProcessedFileName) + ".ADD" + Path.GetExtension(addDoc2FilePath));
                        File.Move(addDoc2FilePath, result);
                    }

                    if (isSuccess == true)
                    {
                        _ExceptionDetails = _ResponseHandler.ReturnXmlResponse(fxResult, "Success");
                        fileProc.MoveComplete(_CompletedFolder, _ExceptionDetails);
                        Console.WriteLine("Send Fax Results: {0}", fxResult);
                        Log.Info(String.Format("Send Fax Results: {0}", fxResult));
                    }
                    else
                    {
                        _ExceptionDetails = _ResponseHandler.ReturnXmlResponse(fxResult, "Error");
                        fileProc.MoveException(_ExceptionFolder, _ExceptionDetails);
                        Console.WriteLine("Error Sending Fax: {0}", fxResult);
                        Log.Info(String.Format("Error Sending Fax: {0}", fxResult));
                    }

                    _EndTime = DateTime.Now;
                    TimeSpan timeTaken = _EndTime - _StartTime;
                    Console.WriteLine("Time taken to process document: {0} secs", (int)timeTaken.TotalSeconds);
                    Log.Info(String.Format("Time taken to process document: {0} secs", (int)timeTaken.TotalSeconds));
                }
                catch (Exception err)
                {
                    // The catch sits inside the loop, so an exception stops only this file and the
                    // sweep goes on.
                    _ExceptionDetails = _ResponseHandler.ReturnXmlResponse(err.Message, "GeneralError");
                    fileProc.MoveException(_ExceptionFolder, _ExceptionDetails);

                    Console.WriteLine("Error: " + err.Message);
                    Log.Error(err.Message);

                    _EndTime = DateTime.Now;
                    TimeSpan timeTaken = _EndTime - _StartTime;
                    Console.WriteLine("Time taken to process document: {0} secs", (int)timeTaken.TotalSeconds);
                    Log.Info(String.Format("Time taken to process document: {0} secs", (int)timeTaken.TotalSeconds));
                }
            }
            
            // Restarts the timer, so the next sweep comes one full interval after this one ends.
            _BackupTimer.Start();
        } 
	}
}
