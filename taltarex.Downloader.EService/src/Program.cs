/*
 * Runs as a helper process that serves statistics collection to one client process over an IPC
 * remoting channel. The session GUID and client process id come from the command line. It opens a
 * channel named after the session, registers IpcStatisticsCollector as a singleton, then signals
 * the client through a named event. After the client exits, it records an interrupted SessionEnd
 * if needed and waits for buffered events to flush.
 */
namespace taltarex.Downloader.EService
{
    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Ipc;
    using System.Runtime.Serialization.Formatters;
    using System.Security.Principal;
    using System.Threading;
    using taltarex.Downloader.SCollector;

    internal class EServiceProgram
    {
        /// <summary>
        /// Returns 0 after the client exits and the flush wait ends, and 1 on a wrong argument
        /// count, an unparsable argument or any exception.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                // Check arguments count
                if (args.Length != 2)
                {
                    return 1;
                }

                // Parse arguments
                Guid sessionId;
                if (!Guid.TryParse(args[0], out sessionId))
                {
                    return 1;
                }

                int clientId;
                if (!Int32.TryParse(args[1], out clientId))
                {
                    return 1;
                }

                // GetProcessById throws when no process has that id, and the catch turns that into
                // exit code 1.
                using (Process client = Process.GetProcessById(clientId))
                {
                    // Create channel
                    string name = "EService-" + sessionId;
                    // The same name is used for the channel, its port and the event, so the client
                    // must create an event with that name first.
                    IDictionary channelProperties = new Hashtable();
                    channelProperties["name"] = name;
                    channelProperties["portName"] = name;
                    // Only connections made under the account running this process are authorized.
                    channelProperties["authorizedGroup"] = WindowsIdentity.GetCurrent().Name;
                    // Channel creation fails if another listener already holds this port name.
                    channelProperties["exclusiveAddressUse"] = true;

                    BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
                    serverProvider.TypeFilterLevel = TypeFilterLevel.Low;

                    IpcServerChannel ipcServerChannel = new IpcServerChannel(channelProperties, serverProvider);

                    // Expose statistics collector
                    RemotingConfiguration.RegisterWellKnownServiceType(
                        typeof(IpcStatisticsCollector),
                        "IpcStatisticsCollector",
                        WellKnownObjectMode.Singleton);

                    // Notify client it's ready
                    EventWaitHandle eventWaitHandle = EventWaitHandle.OpenExisting(name);
                    // OpenExisting throws if the client has not created the event, and Set runs
                    // only after the channel and service exist.
                    eventWaitHandle.Set();

                    // Create statistics collector
                    IpcStatisticsCollector statisticsCollector = new IpcStatisticsCollector();

                    // Wait while client process will be cancelled
                    client.WaitForExit();

                    // Log SessionEnd event if not logged before
                    if (statisticsCollector.LastEventType != EventType.SessionEnd)
                    {
                        // A SessionEnd already recorded means the parent ended on purpose, so none
                        // is added.
                        statisticsCollector.CollectEvent(EventType.SessionEnd, "Interrupted");
                    }

                    // Wait while all buffered events will be flushed
                    statisticsCollector.WaitForFlush(15000);
                }
            }
            catch
            {
                return 1;
            }

            return 0;
        }
    }
}
