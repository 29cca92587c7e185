/*
 * Computes an untyped fingerprint for an entry; implementers also expose ClearCache through
 * ICacheble.
 */
using taltarex.Downloader.YoutubeContentSearcher.Entries;
namespace taltarex.Downloader.YoutubeContentSearcher.Fingerprints {
    public interface IFingerprintsProvider:ICacheble {
        object ComputeFingerprint(IEntry entry);
    }
}
