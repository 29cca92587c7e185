/*
 * Scores two fingerprints, passed untyped as object, returning a float.
 */
namespace taltarex.Downloader.YoutubeContentSearcher.Fingerprints {
    public interface IFingerprintsComparer {
        float Compare(object firstFingerprint, object secondFingerprint);
    }   
}
