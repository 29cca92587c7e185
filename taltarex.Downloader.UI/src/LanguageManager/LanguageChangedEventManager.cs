/*
 * Relays TranslationManager.LanguageChanged to listeners through the WPF weak event pattern, so
 * subscribers are not kept alive by the manager. AddListener and RemoveListener go through the
 * shared instance from CurrentManager. The base class calls StartListening when a source gets its
 * first listener and StopListening when it has none left. DeliverEvent passes each raise on to the
 * listeners' ReceiveWeakEvent.
 */
using System;
using System.Windows;

namespace taltarex.Downloader.UI.LanguageManager
{
    public class LanguageChangedEventManager : WeakEventManager
    {
        // Methods
        public static void AddListener(TranslationManager source, IWeakEventListener listener)
        {
            CurrentManager.ProtectedAddListener(source, listener);
        }

        public static void RemoveListener(TranslationManager source, IWeakEventListener listener)
        {
            CurrentManager.ProtectedRemoveListener(source, listener);
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            DeliverEvent(sender, e);
        }

        protected override void StartListening(object source)
        {
            // The cast cannot fail through the public methods, because AddListener only accepts a
            // TranslationManager as the source.
            TranslationManager manager = (TranslationManager)source;
            manager.LanguageChanged += OnLanguageChanged;
        }

        protected override void StopListening(object source)
        {
            TranslationManager manager = (TranslationManager)source;
            manager.LanguageChanged -= OnLanguageChanged;
        }

        // Properties
        private static LanguageChangedEventManager CurrentManager
        {
            get
            {
                Type managerType = typeof(LanguageChangedEventManager);
                // The instance is created on first use and stored through SetCurrentManager, so
                // later lookups reuse it.
                LanguageChangedEventManager manager = (LanguageChangedEventManager)GetCurrentManager(managerType);
                if (manager == null)
                {
                    manager = new LanguageChangedEventManager();
                    SetCurrentManager(managerType, manager);
                }
                return manager;
            }
        }
    }
}
