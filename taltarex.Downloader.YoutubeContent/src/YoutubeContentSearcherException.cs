/*
 * Thrown by the searcher when the provider returns no entries; the constructors pass a message, an
 * inner exception or serialized data on to the base Exception.
 */
using System;
using System.Runtime.Serialization;

namespace taltarex.Downloader.YoutubeContentSearcher
{
    [Serializable]
    public class YoutubeContentSearcherException : Exception
    {
        public YoutubeContentSearcherException()
        { }

        public YoutubeContentSearcherException(string message) : base(message)
        { }

        public YoutubeContentSearcherException(string message, Exception inner) : base(message, inner)
        { }

        protected YoutubeContentSearcherException(SerializationInfo info, StreamingContext context) : base(info, context)
        { }
    }
}
