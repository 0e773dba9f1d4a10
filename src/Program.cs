/*
 * Entry point that sets up the application data folders, logging and culture, loads document
 * configurations and plugins, and connects to the local auditing service. It then picks a mode
 * from the second command-line argument. With no recognised mode it runs diagnostics, opens the
 * common data folder and waits for a key. Connect fills the shared static fields that the modes
 * use, and any exception in Main is printed before waiting for a key.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using ObtaTia.DocumentLibrary;
using ObtaTia.FileAuditAPI;
using ObtaTia.FileAuditLibrary.DocumentConfigurations;

namespace FileAuditCmd
{
    static class Program
    {
        /// <summary>
        /// These are set together by Connect, and Main reads them only after Connect has run.
        /// </summary>
        private static IFileAudit _FileAudit;
        private static IClientChannel _Channel;
        private static FileAuditClient _FileAuditClient;
        private static FileAuditCallBack _FileAuditCallBack;
        public static IFileAudit FileAudit { get { return _FileAudit; } }

        public static IFileAudit Connect()
        {
            _FileAuditCallBack = new FileAuditCallBack();
            _Channel = null;
            // The client is passed by ref, so nulling it first gives the helper no earlier client.
            // The channel comes back through out.
            _FileAuditClient = null;
            _FileAudit = FileAuditHelper.GetLocalFileAudit(_FileAuditCallBack, out _Channel, ref _FileAuditClient);
            return _FileAudit;
        }

        static void Main(string[] args)
        {
            try
            {
                Console.Title = "FileAudit diagnostics (processing... may take a while)";

                Global.ApplicationName = "FileAudit";
                Global.InitApplicationDataFolder();
                Global.InitCommonApplicationDataFolder(true);
                Global.InitLogFile(true, "Diagnostics", true);
                Global.InitCulture();

                // This runs before Connect, so the configuration types are known when service
                // calls begin. The email notification type is also mapped by its full name to its
                // own assembly.
                DocumentTreeHelper.LoadDocumentConfigurations(typeof(FileAuditFolderEnumeration).Assembly);
                DocumentTreeHelper.DocumentTree[typeof(ObtaTia.DocumentConfigurations.DocumentConfigurations.EmailNotificationConfiguration).FullName] = typeof(ObtaTia.DocumentConfigurations.DocumentConfigurations.EmailNotificationConfiguration).Assembly;
                DocumentTreeHelper.LoadPlugins();

                Connect();

                // Only the second argument picks the mode. For example, "x /TEST" runs the
                // samples, while a lone "/TEST" has length 1 and falls through to diagnostics.
                if (args.Length > 1 && args[1] == "/SERVICEEVENTS")
                {
                    DisplayServiceEvents displayServiceEvents = new DisplayServiceEvents();
                    displayServiceEvents.Run(_FileAudit, _FileAuditCallBack);
                }
                else if (args.Length > 1 && args[1] == "/TEST")
                {
                    // Using a null reference is allowed, so a proxy that does not implement
                    // IDisposable is simply not disposed.
                    using (_FileAudit as IDisposable)
                    {
                        Samples.TestSamples(_FileAudit);

                        // The channel can be null when the helper supplies none, and errors while
                        // closing are ignored.
                        if (_Channel != null)
                        {
                            try
                            {
                                _Channel.Close();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                else if (args.Length > 1 && args[1] == "/DISPLAYCONFIG")
                {
                    Samples.TestConfiguration(_FileAudit);
                }
                else
                {
                    using (_FileAudit as IDisposable)
                    {
                        Diagnostics diagnostics = new Diagnostics(_FileAudit);
                        diagnostics.Run();

                        if (_Channel != null)
                        {
                            try
                            {
                                _Channel.Close();
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Starting a process with a folder path opens that folder in the shell,
                    // showing the user where the files are.
                    using (Process folderWindow = new Process())
                    {
                        folderWindow.StartInfo.FileName = Global.CommonApplicationDataFolder;
                        folderWindow.Start();
                    }
                    Console.Title = "FileAudit diagnostics (Done)";
                    Console.WriteLine("{0}If you're in the process of creating a support incident on http://www.obtatia.com/support/, please upload the ServiceLog.txt and Diagnostics.txt files using the dedicated fields. If you're answering an IS Decisions support request, please attach these files to your reply.{0}Press any key to continue", Environment.NewLine);
                    Console.ReadKey();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a failed connection, sets this title and prints the full
                // exception. The window stays open until a key is pressed.
                Console.Title = "FileAudit diagnostics (Failed)";
                Console.WriteLine("\nAn exception occured: {0}\n\nPress any key to continue", ex.ToString());
                Console.ReadKey();
            }
        }
    }
}
