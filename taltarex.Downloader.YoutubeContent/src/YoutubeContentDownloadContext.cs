/*
 * Assembles everything the download stage needs in one factory call. Create builds a single
 * processing context and chunk downloader, which the audio extractor, track provider and selector
 * all share. On top of these it layers the track providers, the fpcalc-based fingerprint provider,
 * the comparer, the selector and the cache controller. Construction order matters because later
 * parts take earlier ones as constructor arguments.
 */
using System;
using System.IO;
using System.Reflection;
using taltarex.Downloader.YoutubeContentSearcher.Fingerprints;

namespace taltarex.Downloader.YoutubeContentSearcher
{
    public class YoutubeContentDownloadContext
    {
        public const string Mp3jamTempFolderName = "mp3JamTemp";

        public ITrackProvider TrackProvider
        {
            get;
            set;
        }

        public ISelector Selector
        {
            get;
            set;
        }

        /// <summary>
        /// Set only inside Create, and the cache controller holds this same instance.
        /// </summary>
        public IFingerprintsProvider FingerprintsProvider
        {
            get;
            private set;
        }

        public IFingerprintsComparer FingerprintsComparer
        {
            get;
            private set;
        }

        public IProcessingContext DownloadProcessingContext
        {
            get;
            set;
        }

        public AudioExtractor.IChunksDownloader ChunksDownloader
        {
            get;
            set;
        }

        public CacheController CacheController
        {
            get;
            set;
        }

        public string FailedTracksPath
        {
            get;
            set;
        }

        public bool ConvertToMp3
        {
            get;
            set;
        }

        public static YoutubeContentDownloadContext Create(Type mp4AudioExtractorType = null, Type selectorType = null, bool convertToWav = true, int tasksCount = 16)
        {
            YoutubeContentDownloadContext context = new YoutubeContentDownloadContext();
            // Set to true whatever the arguments are; convertToWav only reaches the YouTube track
            // provider.
            context.ConvertToMp3 = true;
            context.DownloadProcessingContext = new ProcessingContext();
            context.ChunksDownloader = new FastChunksDownloader(context.DownloadProcessingContext, tasksCount);

            AudioExtractor.IMp4AudioExtractor mp4AudioExtractor;

            // Only an exact match on LocalMp4VideoAudioExtractor picks the local extractor. Null
            // or any other type, subclasses included, falls through to the remote one.
            if (mp4AudioExtractorType == typeof(AudioExtractor.LocalMp4VideoAudioExtractor))
            {
                mp4AudioExtractor = new AudioExtractor.LocalMp4VideoAudioExtractor(context.ChunksDownloader, 200000);
            }
            else
            {
                mp4AudioExtractor = new AudioExtractor.RemoteMp4AudioExtractor(new SourceStreamProvider(), context.ChunksDownloader);
            }
                        
            // This folder under the system temp path is shared by both track providers, and
            // CreateDirectory runs only when the folder is missing.
            string mp3jamTempFolder = Path.Combine(Path.GetTempPath(), Mp3jamTempFolderName);
            if (!Directory.Exists(mp3jamTempFolder))
            {
                Directory.CreateDirectory(mp3jamTempFolder);
            }

            YoutubeTrackProvider youtubeTrackProvider = new YoutubeTrackProvider(mp3jamTempFolder, mp4AudioExtractor, convertToWav);
            ItunesTrackProvider itunesTrackProvider = new ItunesTrackProvider(mp3jamTempFolder);
            // The combined provider must exist before the fingerprint provider and
            // FirstTrackSelector, because both take it as an argument.
            context.TrackProvider = new TrackProvider(context.ChunksDownloader, youtubeTrackProvider, itunesTrackProvider);

            // fpcalc.exe is expected beside the entry executable, not beside this assembly.
            string dir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            string fpcalcPath = Path.Combine(dir, @"fpcalc.exe");

            Downloader.Infrastructure.Implementation.ProcessInfrastructure processInfrastructure
                = new Infrastructure.Implementation.ProcessInfrastructure();

            // No network infrastructure is passed here, unlike in the search context.
            Infrastructure.Implementation.Infrastructure infrastructure
                = new Infrastructure.Implementation.Infrastructure(processInfrastructure, null);

            context.FingerprintsProvider = new FpcalcFingerprintProvider(fpcalcPath, context.TrackProvider,
                infrastructure);

            context.FingerprintsComparer = new MsbdFingerprintComparer();
            // As with the extractor, only an exact FirstTrackSelector type chooses it; otherwise
            // the fingerprint-comparing Selector is used.
            if (selectorType == typeof(FirstTrackSelector))
            {
                context.Selector = new FirstTrackSelector(context.TrackProvider, context.DownloadProcessingContext);
            }
            else
            {
                context.Selector = new Selector(context.FingerprintsProvider,
                context.FingerprintsComparer, context.DownloadProcessingContext);
            }

            // Only these two components take part in caching.
            context.CacheController = new CacheController(new System.Collections.Generic.List<ICacheble>() 
            { 
                context.FingerprintsProvider, 
                youtubeTrackProvider 
            });


            // Only the path is built here; the FeedbackTemp folder is not created.
            context.FailedTracksPath = Path.Combine(Path.GetTempPath(), "FeedbackTemp", "failedTracks.txt");

            return context;
        }
    }
}
