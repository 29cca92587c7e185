/*
 * Starts and shuts down the WPF application around one shared DefaultApplicationContext that every
 * other step reads. Startup creates the context, hooks the fatal-exception reporter, records a
 * session-begin statistics event, refreshes the license, sets up the BASS audio library with its
 * AAC add-on and opens the main window. On exit the code broadcasts ApplicationClosing through the
 * mediator, disposes the context and records a session-end event. Fatal crashes are reported as a
 * short file-and-line tag plus the exception message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using Common.Mediator;
using taltarex.Downloader.SCollector;
using taltarex.Downloader.UI.Contexts.Default;
using taltarex.Downloader.UI.Enums;
using taltarex.Downloader.UI.ViewModels;
using taltarex.Downloader.UI.Views;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Aac;

namespace taltarex.Downloader.UI
{
    public partial class App
    {
        #region Fields

        /// <summary>
        /// Created first in App_OnStartup; the later startup steps, the crash handler and exit
        /// reporting all read it, so it must exist before any of them runs.
        /// </summary>
        private DefaultApplicationContext _defaultApplicationContext;

        #endregion

        #region Event Handling

        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            this._defaultApplicationContext = new DefaultApplicationContext();
            // Subscribed before the remaining startup steps so that a crash in license checking,
            // BASS setup or window creation is still reported.
            AppDomain.CurrentDomain.UnhandledException += this.CurrentDomainOnUnhandledException;
            this.CollectStartEvent();
            this._defaultApplicationContext.PaidFeaturesContext.LicenseChecker.UpdateLicense();
            this.InitializeBass();
            this.ShowMainWindow();
        }

        private void OnExit(object sender, ExitEventArgs e)
        {
            Mediator<ApplicationGlobalMessage>.Instance.NotifyColleagues(ApplicationGlobalMessage.ApplicationClosing);
            if (this._defaultApplicationContext != null)
                this._defaultApplicationContext.Dispose();
            this.CollectExitEvent();
        }

        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            // Only exceptions that end the process are reported.
            if (unhandledExceptionEventArgs.IsTerminating)
            {
                //getting file and line numbers from trace (removing namespace and path)
                var ex = (Exception)unhandledExceptionEventArgs.ExceptionObject;
                string debugString = "";
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    string[] traceStringed = ex.StackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var line in traceStringed)
                    {
                        const string lineHeader = ":line "; //end of path and file name in the entry
                        int pathInd = line.LastIndexOf(lineHeader, StringComparison.Ordinal);
                        if (pathInd > 0)
                        {
                            int numberIndex = pathInd + lineHeader.Length;//get the line number at the tail
                            string lineNumberText = line.Substring(numberIndex);
                            int lineNumber;
                            if (int.TryParse(lineNumberText, out lineNumber))
                            {
                                int fileStart = line.LastIndexOf(Path.DirectorySeparatorChar);// - short path of file
                                // LastIndexOf returns -1 when there is no separator; the
                                // post-increment tests the original index, then moves fileStart
                                // onto the file name's first character.
                                if (fileStart++ > 0)
                                {
                                    string filePath = line.Substring(fileStart, pathInd - fileStart);
                                    filePath = Path.GetFileNameWithoutExtension(filePath);//get rid of extension
                                    debugString = filePath + lineNumber;
                                    break;
                                }
                            }
                        }
                    }
                }
                //collect with infostring
                string debugInfo = debugString + ex.Message;
                // Stored as "EX:" followed by the tag and the message, for example "EX:App.xaml42"
                // and then the message text.
                this._defaultApplicationContext.StatisticsContext.Collector.CollectEvent(EventType.ApplicationException, "EX:" + debugInfo);
            }
        }

        private void InitializeBass()
        {
            //registration key
            BassNet.Registration("bass.user@mail.example", "BASS_REGISTRATION_KEY");
            BassNet.UseBrokenLatin1Behavior = true;

            //INITIALIZING DEF DEVICE
            if (!Bass.BASS_Init(-1, 48000, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero)) //driver = -1 (default driver)
                if (!Bass.BASS_Init(0, 48000, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero)) //driver = 0  (no sound device, but system time)
                    Console.WriteLine("Unable to initialize BASS");

            //load the AAC plugin
            BassAac.LoadMe();
            
            // Network streams time out after 30000 ms. The two MP4 options let BASS open MP4 files
            // through the AAC add-on, including files that carry video.
            Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_NET_TIMEOUT, 30000);
            Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_MP4_VIDEO, true);
            Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_AAC_MP4, true);
        }

        private void CollectStartEvent()
        {
            //statistics data
            string statisticsInfoString = "v=" + Assembly.GetEntryAssembly().GetName().Version;
            statisticsInfoString += "&firstStart=" + this._defaultApplicationContext.StatisticsContext.IsFirstStart;

            IStatisticsCollector statisticsCollector = this._defaultApplicationContext.StatisticsContext.Collector;
            statisticsCollector.CollectEvent(EventType.SessionBegin, statisticsInfoString);
        }

        private void CollectExitEvent()
        {
            IStatisticsCollector statisticsCollector = this._defaultApplicationContext.StatisticsContext.Collector;
            // The session-end event is queued first, and WaitForFlush(15000) then holds exit until
            // pending collector data is sent or that limit passes.
            statisticsCollector.CollectEvent(EventType.SessionEnd);
            //wait until all collector's data is send
            statisticsCollector.WaitForFlush(15000);
        }

        private void ShowMainWindow()
        {
            var mainViewModel = new MainViewModel(this._defaultApplicationContext);
            var mainView = new MainView {DataContext = mainViewModel, WindowState = WindowState.Normal, WindowStartupLocation = WindowStartupLocation.CenterScreen};
            mainView.Show();
        }

        #endregion
    }
}
