/*
 * Builds exceptions for track playback failures, each tagged with an ErrorKind. Both constructors
 * pass the kind through FormatMessage to the base Exception, so the message is fixed text chosen
 * by the kind, with the inner exception appended when one is given. The kind is also kept in Error
 * for callers that branch on it.
 */
using System;

namespace taltarex.Downloader.UI.Playback
{
    internal class TrackPlayerException : Exception
    {
        public enum ErrorKind
        {
            CommonError,
            ContentUnavailable,
            PlayerInitializationFailed,
            PlaybackError
        }

        #region Constants

        private const string MessageCommonError = "Common error";

        private const string MessageContentUnavailable = "Content unavailable";

        private const string MessagePlayerInitializationFailed = "Player intialization failed";

        private const string MessagePlaybackError = "Playback failed";
        
        #endregion

        #region Constructors

        public TrackPlayerException(ErrorKind error)
            : base(FormatMessage(error))
        {
            this.Error = error;
        }

        public TrackPlayerException(ErrorKind error, Exception innerException)
            : base(FormatMessage(error, innerException), innerException)
        {
            this.Error = error;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The setter is public, but changing Error later leaves Message as it was fixed in the
        /// base constructor.
        /// </summary>
        public ErrorKind Error { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// A value outside the four kinds gives an empty text. With an inner exception, its
        /// ToString output (type, message and stack trace) is appended, so PlaybackError with an
        /// IOException gives "Playback failed because:System.IO.IOException: ...".
        /// </summary>
        private static string FormatMessage(ErrorKind error, Exception innerException = null)
        {
            string message;
            switch(error)
            {
                case ErrorKind.ContentUnavailable:
                    message = MessageContentUnavailable;
                    break;
                case ErrorKind.CommonError:
                    message = MessageCommonError;
                    break;
                case ErrorKind.PlayerInitializationFailed:
                    message = MessagePlayerInitializationFailed;
                    break;
                case ErrorKind.PlaybackError:
                    message = MessagePlaybackError;
                    break;
                default:
                    message = string.Empty;
                    break;
            }
            if(innerException != null)
            {
                message = string.Format("{0} because:{1}", message, innerException);
            }
            return message;
        }

        #endregion
    }
}
