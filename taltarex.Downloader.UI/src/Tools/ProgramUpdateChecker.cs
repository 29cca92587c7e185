/*
 * Asks a fixed update endpoint for the latest version string and compares it with the version
 * passed to CheckForUpdates. The request runs on a thread-pool task, and IsChecking blocks a
 * second check while one is running. The result is reported through HasUpdate and through the
 * Completed and ErrorOccurred events, all raised on that task's thread.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Threading.Tasks;

namespace taltarex.Downloader.UI.Tools
{
    public class ProgramUpdateChecker : INotifyPropertyChanged
    {
        /// <summary>
        /// The response body is read as one version string, such as "1.2.0".
        /// </summary>
        private const string UpdateRequestString = "http://www.update-service.example/Update";

        private bool _isChecking;
        private bool _hasUpdate;

        private Version _currentVersion;
        private CultureInfo _culture;
        
        #region Constructor
        public ProgramUpdateChecker()
        {
            this.IsChecking = false;
            this.HasUpdate = false;
            // Stays 0.0 until CheckForUpdates supplies the real version.
            this._currentVersion = new Version();
        }
        #endregion

        #region Public Properties
        public bool IsChecking 
        {
            get
            {
                return this._isChecking;
            }
            set 
            {
                if (this._isChecking == value)
                    return;
                this._isChecking = value;
                this.NotifyPropertyChanged("IsChecking");                
            }
        }

        public bool HasUpdate
        {
            get
            {
                return this._hasUpdate;
            }
            set 
            {
                if (this._hasUpdate == value)
                    return;
                this._hasUpdate = value;
                this.NotifyPropertyChanged("HasUpdate");
            }
        }
        #endregion
        
        #region Public Methods

        /// <summary>
        /// A call made while a check is running returns at once and does not change the stored
        /// version or culture.
        /// </summary>
        public void CheckForUpdates(Version currentVersion, CultureInfo culture)
        {
            if (this.IsChecking)
                return;
            
            this.IsChecking = true;
            this._currentVersion = currentVersion;
            this._culture = culture;

            Task.Factory.StartNew(this.CheckUpdateExecute);
        }
        #endregion

        #region Events

        public event EventHandler Completed;
        public event EventHandler ErrorOccurred;
        #endregion

        #region Private Methods
        private void CheckUpdateExecute()
        {
            string version = string.Empty;

            try
            {
                WebRequest request = WebRequest.Create(ProgramUpdateChecker.UpdateRequestString);

                // Bypasses every cache, so an older stored answer cannot hide a newer release.
                request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);

                // Closing the response also closes its stream, and so frees the connection.
                using (WebResponse response = request.GetResponse())
                {
                    if (response == null)
                        throw new WebException("Responce is null");

                    Stream data = response.GetResponseStream();
                    if (data == null)
                        throw new WebException("Responce stream is null");

                    StreamReader sr = new StreamReader(data);

                    version = sr.ReadToEnd().Trim();

                    Version onlineVersion;
                    // Example: the body "1.3.0\r\n" is trimmed to "1.3.0", which is greater than
                    // 1.2.5, so HasUpdate becomes true. A body that does not parse changes nothing
                    // and raises no error. HasUpdate is never set back to false here, so an
                    // earlier true stays true.
                    if (Version.TryParse(version, out onlineVersion) && onlineVersion > this._currentVersion)
                    {
                        this.HasUpdate = true;
                    }
                }
            }
            catch (Exception)
            {
                version = string.Empty;
                // Every failure, including an error status thrown by GetResponse, raises
                // ErrorOccurred. Execution then falls through, so Completed is still raised at the
                // end of every run.
                this.NotifyErrorOccurred();
            }

            this.NotifyCompleted();
        }

        private void NotifyCompleted()
        {
            // Cleared before handlers run, so a Completed handler can start a new check at once.
            this.IsChecking = false;
            if (this.Completed != null)
                this.Completed(this, null);
        }

        private void NotifyErrorOccurred()
        {
            this.IsChecking = false;
            if (this.ErrorOccurred != null)
                this.ErrorOccurred(this, null);
        }
        #endregion

        #region Implement INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void NotifyPropertyChanged(string propertyName)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
