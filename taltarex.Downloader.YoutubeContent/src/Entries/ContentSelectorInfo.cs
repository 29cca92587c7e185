/*
 * Enumerates the labels stored in an entry's ContentSelectorInfo; None is the default value zero.
 */
namespace taltarex.Downloader.YoutubeContentSearcher.Entries {
    public enum ContentSelectorInfo {
        None,
        Vkontakte,
        YoutubetWithStandard,
        Youtube3x3,
        Youtube3x3Failed,
        YoutubeFirstRecord,
        YoutubeUseFirstIfCanBuy,
        MetadataEmpty,
        PelriRenEntry,
    }
}
