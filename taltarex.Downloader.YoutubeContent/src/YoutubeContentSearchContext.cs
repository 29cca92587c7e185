/*
 * Bundles the two providers that the search stage reads from. CreateDefault builds a default set
 * wired to one infrastructure object that holds both process and network helpers.
 */
using taltarex.Downloader.Infrastructure.Abstract;
using taltarex.Downloader.Infrastructure.Implementation;
using System;

namespace taltarex.Downloader.YoutubeContentSearcher
{
    /// <summary>
    /// As a struct, it is copied on assignment, so setting a property on one copy leaves the other
    /// copies unchanged.
    /// </summary>
    public struct YoutubeContentSearchContext
    {
        public IYoutubeVideoEntriesProvider YoutubeVideoEntriesProvider
        {
            get;
            set;
        }

        public IStandardEntryProvider StandardEntryProvider
        {
            get;
            set;
        }

        public static YoutubeContentSearchContext CreateDefault(Type youtubeVideoEntriesProviderType = null)
        {
            YoutubeContentSearchContext context;
            context = new YoutubeContentSearchContext();
            
            ProcessInfrastructure processInfrastructure
                = new ProcessInfrastructure();

            NetworkInfrastructure networkInfrastructure
                = new NetworkInfrastructure();

            IInfrastructure infrastructure
                = new Infrastructure.Implementation.Infrastructure(processInfrastructure, networkInfrastructure);

            // Only the exact YoutubeSortedVideoEntriesProvider type selects the sorted provider;
            // null or any other type gives the default provider.
            if (youtubeVideoEntriesProviderType == typeof(YoutubeSorted.YoutubeSortedVideoEntriesProvider))
            {
                context.YoutubeVideoEntriesProvider
                    = new YoutubeSorted.YoutubeSortedVideoEntriesProvider(infrastructure);
            }
            else
            {
                context.YoutubeVideoEntriesProvider
                    = new YoutubeVideoEntriesProvider(infrastructure);
            }

            // The standard entry provider has no option and is always ItunesStandardEntryProvider.
            context.StandardEntryProvider
                = new ItunesStandardEntryProvider(infrastructure);            

            return context;
        }
    }
}
