/*
 * Windows service that, on start, writes its configured settings to the console and the log. It
 * then signs in through wfApi with the configured username and password and starts a Watcher on
 * the base directory for files matching the mask, handing it the returned user ID as text. Console
 * mode uses the same start path. On stop, the service stops that watcher.
 */
using System;
using System.IO;
using System.ServiceProcess;
using BRIRONIX.RFParser.Service.FXAPI;
using BRIRONIX.RFParser.Service;
using System.Configuration;

namespace BRIRONIX.RFParser.Service
{
    public class RFParserService : ServiceBase
    {
        private readonly wfApi api = new wfApi();
        protected static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(RFParserService));
        private System.ComponentModel.IContainer components = null;
        private Watcher watcher;
        
        public RFParserService()
        {
            // log4net is configured here, before OnStart runs, so the startup messages reach the
            // configured log outputs.
            log4net.Config.XmlConfigurator.Configure();
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Console.WriteLine("Loading Configuration...");
            Log.Info("Loading Configuration");
            
            
            Console.WriteLine("BaseDirectory: {0}", Properties.Settings.Default.BaseDirectory);
            Log.Info(string.Format("BaseDirectory: {0}", Properties.Settings.Default.BaseDirectory));
            
            Console.WriteLine("FileMask: {0}", Properties.Settings.Default.FileMask);
            Log.Info(string.Format("FileMask: {0}", Properties.Settings.Default.FileMask));

            Console.WriteLine("PreserveCodesInOutput: {0}", Properties.Settings.Default.PreserveCodesInOutput);
            Log.Info(string.Format("PreserveCodesInOutput: {0}", Properties.Settings.Default.PreserveCodesInOutput));

            Console.WriteLine("UseDefaultCoverPage: {0}", Properties.Settings.Default.UseDefaultCoverPage);
            Log.Info(string.Format("UseDefaultCoverPage: {0}", Properties.Settings.Default.UseDefaultCoverPage));

            // Authentication happens once per start, and the numeric ID it returns is what the
            // watcher receives.
            long UserID = api.AuthenticateUser(Properties.Settings.Default.Username, Properties.Settings.Default.Password);

            watcher = new Watcher(Properties.Settings.Default.BaseDirectory, UserID.ToString());
            watcher.StartWatcher(Properties.Settings.Default.FileMask);
        }

        /// <summary>
        /// OnStart is protected, so this public wrapper lets Program run the same startup in
        /// console mode.
        /// </summary>
        public void OnStartConsole(string[] args)
        {
            OnStart(args);
        }

        protected override void OnStop()
        {
            Console.WriteLine("");
            Log.Info("Service Stop Requested...");

            // The watcher is assigned only in OnStart, so stopping depends on a completed start.
            watcher.StopWatcher();

            Log.Info("File Monitor Deactivated...");
        }

        protected override void Dispose(bool disposing)
        {
            // The component container is disposed only on an explicit Dispose call, not during
            // finalization.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
