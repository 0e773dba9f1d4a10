/*
 * Prints the service events the auditing service already holds, then subscribes through the
 * callback object so that later batches arrive in UpdateServiceEvents. A key press stops the live
 * feed and unsubscribes.
 */
using System;
using ObtaTia.DocumentLibrary;
using ObtaTia.FileAuditAPI;

namespace FileAuditCmd
{
    class DisplayServiceEvents : IDisplayServiceEvents
    {
        public void Run(IFileAudit fileAudit, FileAuditCallBack fileAuditCallBack)
        {
            foreach (ServiceEvent serviceEvent in fileAudit.GetServiceEvents())
            {
                DisplayEvent(serviceEvent);
            }

            // Registering before the feed starts lets batches that are pushed at once reach
            // UpdateServiceEvents; the client id ties the feed to this callback.
            fileAuditCallBack.RegisterServiceEventsNotification(this);
            fileAudit.StartRealTimeServiceEvents(fileAuditCallBack.ClientId);

            Console.WriteLine("Service event monitor started! Please hit a key to stop");

            Console.ReadKey();

            // A failure to stop is swallowed so the callback is still unregistered.
            try
            {
                fileAudit.StopRealTimeServiceEvents(fileAuditCallBack.ClientId);
            }
            catch
            {
            }
            fileAuditCallBack.UnRegisterServiceEventNotification();
        }

        private static void DisplayEvent(ServiceEvent serviceEvent)
        {
            // Error is red, Warning yellow, and other levels keep the current color; the saved
            // color is restored after the line.
            ConsoleColor previousColor = Console.ForegroundColor;
            if (serviceEvent.Level == ServiceEventLevel.Error)
                Console.ForegroundColor = ConsoleColor.Red;
            else if (serviceEvent.Level == ServiceEventLevel.Warning)
                Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("{0} {1} {2} {3}", serviceEvent.EventTime, serviceEvent.Level, serviceEvent.Id, serviceEvent.Message);
            Console.ForegroundColor = previousColor;
        }

        /// <summary>
        /// Receives pushed batches from the callback; an empty array prints nothing.
        /// </summary>
        public void UpdateServiceEvents(ServiceEvent[] serviceEvents)
        {
            foreach (ServiceEvent serviceEvent in serviceEvents)
            {
                DisplayEvent(serviceEvent);
            }
        }
    }
}
