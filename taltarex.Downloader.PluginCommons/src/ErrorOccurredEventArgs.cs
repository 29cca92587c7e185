/*
 * Wraps an exception for error event handlers; the readonly field is fixed once, in the
 * constructor.
 */
using System;

namespace taltarex.Downloader.PluginCommons
{
    public class ErrorOccurredEventArgs : EventArgs
    {
        public readonly Exception Exception;

        public ErrorOccurredEventArgs(Exception exception)
        {
            this.Exception = exception;
        }
    }
}
