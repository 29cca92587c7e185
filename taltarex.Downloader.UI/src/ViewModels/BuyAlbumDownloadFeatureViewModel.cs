/*
 * Runs the purchase flow for the paid album-download feature. Buy records a statistics event,
 * opens the payment page in the default browser and moves the view into key-entry waiting; a
 * failed launch only sets IsErrorOccured. Each change of Key is checked by the license checker,
 * which updates IsKeyValid and IsKeyEmpty. Accept stores the key in system settings and then asks
 * the checker to update the license. The four commands are created lazily, and HaveProblem opens a
 * support email.
 */
using Common.Commands;
using taltarex.Downloader.UI.Contexts;
using System;
using System.Diagnostics;
using System.Windows.Input;
using taltarex.Downloader.SCollector;

namespace taltarex.Downloader.UI.ViewModels
{
    public class BuyAlbumDownloadFeatureViewModel : UiSyncedViewModel
    {
        /// <summary>
        /// The page opened by BuyCommand, also exposed to the view as TargetUrl.
        /// </summary>
        private const string PaymentUrl = "https://www.plimus.com/jsp/buynow.jsp?contractId=CONTRACT_ID_PLACEHOLDER";

        private readonly IApplicationContext _applicationContext;

        public BuyAlbumDownloadFeatureViewModel(IApplicationContext applicationContext) :
            base(applicationContext.GlobalContext.MainDispatcher)
        {
            _applicationContext = applicationContext;

            // Key is still null here, so IsKeyEmpty starts true and IsKeyValid stays false until a
            // key is set.
            IsKeyEmpty = String.IsNullOrEmpty(Key);
        }

        #region Commands

        private DelegateCommand _buyCommand;
        public ICommand BuyCommand
        {
            // The command is built on the first get, and later gets return the same instance.
            get { return _buyCommand ?? (_buyCommand = new DelegateCommand(BuyCommandExecute)); }
        }

        private DelegateCommand _switchKeyWaitingCommand;
        public ICommand SwitchKeyWaitingCommand
        {
            // Flips key-entry waiting on and off without going through Buy.
            get { return _switchKeyWaitingCommand ?? (_switchKeyWaitingCommand = new DelegateCommand(() => IsKeyInputWaiting = !IsKeyInputWaiting)); }
        }

        private DelegateCommand _acceptCommand;
        public ICommand AcceptCommand
        {
            get { return _acceptCommand ?? (_acceptCommand = new DelegateCommand(AcceptCommandExecute)); }
        }

        private DelegateCommand _haveProblemCommand;
        public ICommand HaveProblemCommand
        {
            get { return _haveProblemCommand ?? (_haveProblemCommand = new DelegateCommand(HaveProblemCommandExecute)); }
        }

        #endregion


        #region Properties

        private string _key;
        public string Key
        {
            get { return _key; }
            set
            {
                // Validation and notification run only on a real change, so setting the same
                // string again does not call CheckKey.
                if (_key != value)
                {
                    _key = value;
                    // Both flags are recomputed and notified before Key itself, so by the time Key
                    // is announced, IsKeyValid and IsKeyEmpty already match the new text.
                    IsKeyValid = _applicationContext.PaidFeaturesContext.LicenseChecker.CheckKey(_key);
                    IsKeyEmpty = String.IsNullOrEmpty(Key);
                    NotifyPropertyChanged("Key");
                }
            }
        }

        public string TargetUrl
        {
            get{ return PaymentUrl;}
        }

        private bool _isKeyValid;
        public bool IsKeyValid
        {
            get
            {
                return _isKeyValid;
            }
            set
            {
                if (_isKeyValid != value)
                {
                    _isKeyValid = value;
                    NotifyPropertyChanged("IsKeyValid");
                }
            }
        }

        private bool _isKeyEmpty;
        public bool IsKeyEmpty
        {
            get
            {
                return _isKeyEmpty;
            }
            set
            {
                if (_isKeyEmpty != value)
                {
                    _isKeyEmpty = value;
                    NotifyPropertyChanged("IsKeyEmpty");
                }
            }
        }

        private bool _isErrorOccured;
        public bool IsErrorOccured
        {
            get
            {
                return _isErrorOccured;
            }

            // Only BuyCommandExecute sets this flag, and nothing in this class clears it again.
            private set
            {
                if (_isErrorOccured != value)
                {
                    _isErrorOccured = value;
                    NotifyPropertyChanged("IsErrorOccured");
                }
            }
        }

        private bool _isKeyInputWaiting;
        public bool IsKeyInputWaiting
        {
            get
            {
                return _isKeyInputWaiting;
            }

            private set
            {
                if (_isKeyInputWaiting != value)
                {
                    _isKeyInputWaiting = value;
                    NotifyPropertyChanged("IsKeyInputWaiting");
                }
            }
        }

        #endregion

        #region Command Executers

        private void BuyCommandExecute()
        {
            // The click is recorded before the launch, so it is counted even when Process.Start
            // throws.
            _applicationContext.StatisticsContext.Collector.CollectEvent(EventType.BuyAlbumClick);
            try
            {
                var url = PaymentUrl;
                // A URL passed to Process.Start is opened by the shell in the default browser; if
                // this throws, IsKeyInputWaiting keeps its old value.
                Process.Start(url);
                IsKeyInputWaiting = true;
            }
            catch (Exception)
            {
                IsErrorOccured = true;
            }
        }
        private void AcceptCommandExecute()
        {
            // The setting is written before UpdateLicense is called, and that order must be kept.
            _applicationContext.GlobalContext.SystemSettings.DownloadAlbumLicenseKey = Key;
            _applicationContext.PaidFeaturesContext.LicenseChecker.UpdateLicense();
        }

        private void HaveProblemCommandExecute()
        {
            // The subject and body are empty, so the mail client opens with only the recipient
            // filled in.
            SendSupportEmail("support@vendor.example", "", "");
        }

        public void SendSupportEmail(string emailAddress, string subject, string body)
        {
            // Joins the parts into a mailto URI that the shell passes to the default mail client;
            // for example, address a, subject s and an empty body give "mailto:a?subject=s&body=".
            Process.Start("mailto:" + emailAddress + "?subject=" + subject + "&body=" + body);
        }
        #endregion
    }
}
