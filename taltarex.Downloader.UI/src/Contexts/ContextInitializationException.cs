/*
 * Exception thrown when one of the application's contexts cannot be built; it records the name of
 * the failing context so a handler can tell which one broke. Constructors without a message
 * argument build a default text from that name.
 */
using System;

namespace taltarex.Downloader.UI.Contexts
{
    internal class ContextInitializationException : Exception
    {
        public ContextInitializationException(string contextName)
            : base(string.Format(DefaultMessageFormat, contextName))
        {
            ContextName = contextName;
        }

        public ContextInitializationException(string contextName, Exception innerException)
            : base(string.Format(DefaultMessageFormat, contextName), innerException)
        {
            ContextName = contextName;
        }

        public ContextInitializationException(string contextName, string message)
            : base(message)
        {
            ContextName = contextName;
        }

        public ContextInitializationException(string contextName, string message, Exception innerException)
            : base(message, innerException)
        {
            ContextName = contextName;
        }

        public string ContextName { get; private set; }

        /// <summary>
        /// {0} receives the context name, so "DefaultDownloadContext" gives "Context
        /// 'DefaultDownloadContext' initialization failed."
        /// </summary>
        private const string DefaultMessageFormat = "Context '{0}' initialization failed.";
    }
}
