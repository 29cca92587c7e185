/*
 * Defines a mutable entry: URL, duration, linked LocalEntry and ContentSelectorInfo label, each
 * settable.
 */
using System;
 
namespace taltarex.Downloader.YoutubeContentSearcher.Entries {
    public interface IEntry {
        string Url { get; set; }
        TimeSpan Duration { get; set; }
        LocalEntry LocalEntry { get; set; }
        ContentSelectorInfo ContentSelectorInfo{ get; set; }
    }
}
