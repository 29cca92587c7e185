/*
 * Supplies content searchers by wrapping one fixed collection of searchers in a
 * ContentSearchAggregator, passing that same collection to every aggregator it creates.
 */
using taltarex.Downloader.PluginCommons;
using System;
using System.Collections.Generic;

namespace taltarex.Downloader.UI.Search {
    public class ContentSearcherAggregatorFactory : IContentSearcherFactory {
        private IEnumerable<IContentSearcher> _contentSearchers;

        public ContentSearcherAggregatorFactory(IEnumerable<IContentSearcher> contentSearchersToAggreagte) {
            if (contentSearchersToAggreagte == null) {
                throw new ArgumentNullException("contentSearchersToAggreagte");
            }
            // The caller's collection is stored without copying; an empty collection is accepted,
            // and only null is rejected.
            _contentSearchers = contentSearchersToAggreagte;
        }

        /// <summary>
        /// Each call builds a new aggregator over the given searchers.
        /// </summary>
        public IContentSearcher Create() {
            return new ContentSearchAggregator(_contentSearchers);
        }
    }
}
