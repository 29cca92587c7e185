/*
 * Fans a single clear request out to every object in the list given at construction, calling each
 * one's ClearCache in list order.
 */
using System;
using System.Collections.Generic;

namespace taltarex.Downloader.YoutubeContentSearcher
{
    //Used for clearing cache of different objects
    public class CacheController
    {
        /// <summary>
        /// The caller's list is stored as given, so later additions or removals by the caller
        /// change which objects ClearCache reaches.
        /// </summary>
        private List<ICacheble> _cachebleObjects;

        public CacheController(List<ICacheble> cachebleObjects)
        {
            if (cachebleObjects == null)
            {
                throw new ArgumentNullException("cachebleObjects");
            }

            _cachebleObjects = cachebleObjects;
        }

        public void ClearCache()
        {
            // Nothing is caught here, so an exception from one object ends the loop and the
            // objects after it stay uncleared.
            foreach (var cachebleObject in _cachebleObjects)
            {
                cachebleObject.ClearCache();
            }
        }
    }
}
