/*
 * Runs the parser service under the Windows service control manager, or, when the first argument
 * is "/console", starts it directly, keeps it running until Enter is pressed and then stops it.
 */
using System;
using System.ServiceProcess;

namespace BRIRONIX.RFParser.Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                // Passing true makes the comparison ignore case, so "/CONSOLE" also selects
                // console mode.
                if (String.Compare(args[0], "/console", true) == 0)
                {
                    RFParserService rfParserService = new RFParserService();
                    rfParserService.OnStartConsole(args);

                    Console.ReadLine();
                    // ServiceBase.Stop runs OnStop, which shuts down the file watcher.
                    rfParserService.Stop();
                    return;
                }
            }

            ServiceBase[] ServicesToRun = new ServiceBase[] { new RFParserService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
