using System.Collections.Generic;

namespace taltarex.Downloader.UI.Search
{
    /// <summary>
    /// The queries of one search view for its back and forward buttons. Appending after going back
    /// drops the queries ahead, as a browser does.
    /// </summary>
    public class SearchQueryHistory
    {
        public class SearchQuery
        {
            public SearchQuery(string artist, string album, string searchText)
            {
                Artist = artist;
                Album = album;
                SearchText = searchText;
            }

            public string Artist { get; private set; }

            public string Album { get; private set; }

            public string SearchText { get; private set; }
        }

        private readonly List<SearchQuery> _queries = new List<SearchQuery>();
        private int _current = -1;

        public bool HasPrevious
        {
            get { return _current > 0; }
        }

        public bool HasNext
        {
            get { return _current < _queries.Count - 1; }
        }

        public void AppendQuery(string artist, string album, string searchText)
        {
            _queries.RemoveRange(_current + 1, _queries.Count - _current - 1);
            _queries.Add(new SearchQuery(artist, album, searchText));
            _current = _queries.Count - 1;
        }

        /// <summary>
        /// Null when there is no earlier query.
        /// </summary>
        public SearchQuery GetPreviousQuery()
        {
            return HasPrevious ? _queries[--_current] : null;
        }

        /// <summary>
        /// Null when there is no later query.
        /// </summary>
        public SearchQuery GetNextQuery()
        {
            return HasNext ? _queries[++_current] : null;
        }
    }
}
