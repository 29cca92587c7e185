/*
 * Exposes one translation key as a bindable Value that is read from the translation manager on
 * every get. The constructor registers with the language-changed weak event manager, and each
 * language change raises PropertyChanged for Value so that bindings read it again.
 */
using System;
namespace taltarex.Downloader.UI.LanguageManager
{
    using System.ComponentModel;
    using System.Windows;

    public class TranslationData : IWeakEventListener, System.ComponentModel.INotifyPropertyChanged
    {
        public TranslationData(string key)
        {
            this._key = key;
            LanguageChangedEventManager.AddListener(TranslationManager.Instance, this);
        }

        public object Value => TranslationManager.Instance.Translate(this._key);

        private string _key;

        /// <summary>
        /// Only events from the language-changed manager are handled; returning false for any other
        /// manager type reports the event as unhandled.
        /// </summary>
        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            if (managerType == typeof(LanguageChangedEventManager))
            {
                this.OnLanguageChanged(sender, e);
                return true;
            }
            return false;
        }

        void OnLanguageChanged(object sender, EventArgs e)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("Value"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
