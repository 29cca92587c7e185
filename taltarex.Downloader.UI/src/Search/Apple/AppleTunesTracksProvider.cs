/*
 * Searches the iTunes Search web service across several storefront countries on a background task
 * and hands the matching tracks out one at a time. CommonInitialize builds a list of per-URL
 * SingleSearchContext objects and starts DoBackgroundSearch, which downloads them in list order
 * and sets each one's RawDataReady event once its text is stored. On the caller's thread,
 * GetNextTrack walks the same list in the same order. PrepareRawData waits for the current
 * download and finds its results array by plain string searches, GetNextRawResult cuts out one
 * object, and GetAppleTrack parses and filters it. The cursor fields are shared by these consumer
 * methods and are cleared by Reset. GetNextTrack yields nothing until Initialize has been called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

using taltarex.Downloader.AudioExtractor;

namespace taltarex.Downloader.UI.Search.Apple
{
    /// <summary>
    /// A Provider for async querying and incremental responsing of Apple tracks
    /// </summary>
    public class AppleTunesTracksProvider
    {
        #region classes

        /// <summary>
        /// State of one download. It is written by the background task and read by the consumer
        /// only after RawDataReady is set.
        /// </summary>
        private class SingleSearchContext
        {
            public volatile string CountryCode;
            public volatile string SearchUrl;
            /// <summary>
            /// Starts as the empty string. A failed download also leaves it empty, and
            /// UpdateResultsCount then skips the context.
            /// </summary>
            public volatile string RawData;
            /// <summary>
            /// Created unsignaled. DoBackgroundSearch sets it after storing RawData, or when
            /// cancellation is seen.
            /// </summary>
            public ManualResetEvent RawDataReady;
        }

        /// <summary>
        /// Everything one search run owns. The background task keeps its own reference, so Reset
        /// only has to drop the provider's pointer and cancel.
        /// </summary>
        private class BackgroundSearchContext
        {
            public volatile string Query;
            public volatile string Artist;
            /// <summary>
            /// When Artist and Album are both non-null, GetAppleTrack keeps only results whose
            /// artist and album names match exactly.
            /// </summary>
            public volatile string Album;
            public WebHelper.WebContext WebContext;
            /// <summary>
            /// Non-null only while the caller's cancellation is being forwarded to
            /// CancellationSource. DoBackgroundSearch unregisters it when it finishes.
            /// </summary>
            public RegisteredWaitHandle WebContextCancellationWaitHandle;
            public CancellationTokenSource CancellationSource;
            public System.Threading.Tasks.Task SearchTask;
            /// <summary>
            /// The URLs in the order they are both downloaded and consumed.
            /// </summary>
            public SingleSearchContext[] SearchContexts;
        }

        #endregion
        
        #region static dudes
        
        /// <summary>
        /// Each row holds a name, a country code and a currency. The code column fills
        /// AvailableCountryCodes and supplies the fallback order used by OrganizeCountriesOrder.
        /// </summary>
        private static readonly string[,] AvailableCountries = new string[,]
        {
            // English name, country code, Currency
            { "United States", "US", "USD" },
            { "United Kingdom", "GB", "GBP" },
            { "Russia", "RU", "RUB" },
            { "France", "FR", "EUR" },
            { "Italy", "IT", "EUR" },
            { "Spain", "ES", "EUR" },
            { "Germany", "DE", "EUR" },
            { "Austria", "AT", "EUR" },
            { "Netherlands", "NL", "EUR" },
            { "Brazil", "BR", "USD" },
            { "Japan", "JP", "JPY" },
            { "Australia", "AU", "AUD" },
            { "Philippines", "PH", "USD" },
            { "Turkey", "TR", "TRY" },
            { "Canada", "CA", "CAD" },
            { "Ukraine", "UA", "USD" },
            { "Anguilla", "AI", "USD" },
            { "Antigua & Barbuda", "AG", "USD" },
            { "Argentina", "AR", "USD" },
            { "Armenia", "AM", "USD" },
            { "Azerbaijan", "AZ", "USD" },
            { "Bahamas", "BS", "USD" },
            { "Bahrain", "BH", "USD" },
            { "Barbados", "BB", "USD" },
            { "Belarus", "BY", "USD" },
            { "Belgium", "BE", "EUR" },
            { "Belize", "BZ", "USD" },
            { "Bermuda", "BM", "USD" },
            { "Bolivia", "BO", "USD" },
            { "Botswana", "BW", "USD" },
            { "British Virgin Islands", "VG", "USD" },
            { "Brunei Darussalam", "BN", "USD" },
            { "Bulgaria", "BG", "EUR" },
            { "Burkina Faso", "BF", "USD" },
            { "Cambodia", "KH", "USD" },
            { "Cape Verde", "CV", "USD" },
            { "Cayman Islands", "KY", "USD" },
            { "Chile", "CL", "USD" },
            { "Colombia", "CO", "USD" },
            { "Costa Rica", "CR", "USD" },
            { "Cyprus", "CY", "EUR" },
            { "Czech Republic", "CZ", "EUR" },
            { "Denmark", "DK", "DKK" },
            { "Dominica", "DM", "USD" },
            { "Dominican Rep.", "DO", "USD" },
            { "Ecuador", "EC", "USD" },
            { "Egypt", "EG", "USD" },
            { "El Salvador", "SV", "USD" },
            { "Estonia", "EE", "EUR" },
            { "Fiji", "FJ", "USD" },
            { "Finland", "FI", "EUR" },
            { "Gambia", "GM", "USD" },
            { "Ghana", "GH", "USD" },
            { "Greece", "GR", "EUR" },
            { "Grenada", "GD", "USD" },
            { "Guatemala", "GT", "USD" },
            { "Guinea-Bissau", "GW", "USD" },
            { "Honduras", "HN", "USD" },
            { "Hong Kong", "HK", "HKD" },
            { "Hungary", "HU", "EUR" },
            { "India", "IN", "INR" },
            { "Indonesia", "ID", "IDR" },
            { "Ireland", "IE", "EUR" },
            { "Israel", "IL", "ILS" },
            { "Jordan", "JO", "USD" },
            { "Kazakstan", "KZ", "USD" },
            { "Kenya", "KE", "USD" },
            { "Kyrgyzstan", "KG", "USD" },
            { "Lao People's Democratic Republic", "LA", "USD" },
            { "Latvia", "LV", "EUR" },
            { "Lebanon", "LB", "USD" },
            { "Lithuania", "LT", "EUR" },
            { "Luxembourg", "LU", "EUR" },
            { "Macao", "MO", "USD" },
            { "Malaysia", "MY", "USD" },
            { "Malta", "MT", "EUR" },
            { "Mauritius", "MU", "USD" },
            { "Mexico", "MX", "MXN" },
            { "Micronesi", "FM", "USD" },
            { "Mongolia", "MN", "USD" },
            { "Mozambique", "MZ", "USD" },
            { "Namibia", "NA", "USD" },
            { "Nepal", "NP", "USD" },
            { "New Zealand", "NZ", "NZD" },
            { "Nicaragua", "NI", "USD" },
            { "Niger", "NE", "USD" },
            { "Nigeria", "NG", "USD" },
            { "Norway", "NO", "NOK" },
            { "Oman", "OM", "USD" },
            { "Panama", "PA", "USD" },
            { "Papua New Guinea", "PG", "USD" },
            { "Paraguay", "PY", "USD" },
            { "Peru", "PE", "USD" },
            { "Poland", "PL", "EUR" },
            { "Portugal", "PT", "EUR" },
            { "Qatar", "QA", "USD" },
            { "Republic of Moldova", "MD", "USD" },
            { "Romania", "RO", "EUR" },
            { "Saudi Arabia", "SA", "SAR" },
            { "Singapore", "SG", "SGD" },
            { "Slovakia", "SK", "EUR" },
            { "Slovenia", "SI", "EUR" },
            { "South Africa", "ZA", "ZAR" },
            { "Sri Lanka", "LK", "USD" },
            { "St. Kitts & Nevis", "KN", "USD" },
            { "Swaziland", "SZ", "USD" },
            { "Sweden", "SE", "SEK" },
            { "Switzerland", "CH", "CHF" },
            { "Taiwan", "TW", "TWD" },
            { "Tajikistan", "TJ", "USD" },
            { "Tanzania", "TZ", "USD" },
            { "Thailand", "TH", "USD" },
            { "Trinidad & Tobago", "TT", "USD" },
            { "Turkmenistan", "TM", "USD" },
            { "Uganda", "UG", "USD" },
            { "United Arab Emirates", "AE", "AED" },
            { "Uzbekistan", "UZ", "USD" },
            { "Venezuela", "VE", "USD" },
            { "Vietnam", "VN", "USD" },
            { "Zimbabwe", "ZW", "USD" },
            { "China", "CN", "CNY" },
            { "Albania", "AL", "USD" },
            { "Algeria", "DZ", "USD" },
            { "Angola", "AO", "USD" },
            { "Bhutan", "BT", "USD" },
            { "Benin", "BJ", "USD" },
            { "Chad", "TD", "USD" },
            { "Congo", "CG", "USD" },
            { "Croatia", "HR", "USD" },
            { "Guyana", "GY", "USD" },
            { "Iceland", "IS", "USD" },
            { "Jamaica", "JM", "USD" },
            { "Kuwait", "KW", "USD" },
            { "Liberia", "LR", "USD" },
            { "Macedonia", "MK", "USD" },
            { "Madagascar", "MG", "USD" },
            { "Malawi", "MW", "USD" },
            { "Mali", "ML", "USD" },
            { "Mauritania", "MR", "USD" },
            { "Montserrat", "MS", "USD" },
            { "Pakistan", "PK", "USD" },
            { "Palau", "PW", "USD" },
            { "Republic of Korea", "KR", "USD" },
            { "Sao Tome and Principe", "ST", "USD" },
            { "Senegal", "SN", "USD" },
            { "Seychelles", "SC", "USD" },
            { "Sierra Leone", "SL", "USD" },
            { "Solomon Islands", "SB", "USD" },
            { "St. Lucia", "LC", "USD" },
            { "St. Vincent & The Grenadines", "VC", "USD" },
            { "Suriname", "SR", "USD" },
            { "Tunisia", "TN", "USD" },
            { "Turks & Caicos", "TC", "USD" },
            { "Uruguay", "UY", "USD" },
            { "Yemen", "YE", "USD" },
        };
        
        /// <summary>
        /// Lookup set of the table's codes. It uses the default case-sensitive string comparison,
        /// so "us" is not a member.
        /// </summary>
        private static readonly HashSet<string> AvailableCountryCodes = new HashSet<string>();

        static AppleTunesTracksProvider()
        {
            // GetLength(0) is the number of rows. Index 1 in each row is the country code.
            for (int i = 0; i < AvailableCountries.GetLength(0); i++)
                AvailableCountryCodes.Add(AvailableCountries[i, 1]);
        }
        
        #endregion
        
        #region consts

        /// <summary>
        /// {0} takes a country code and {1} takes the already escaped term. The artist-attribute
        /// and all-fields searches ask for up to 350 results, the album search for up to 100.
        /// </summary>
        private const string SearchUrlTemplate = "https://itunes.apple.com/search?media=music&entity=song&limit=350&country={0}&term={1}";
        private const string SearchArtistUrlTemplate = "https://itunes.apple.com/search?media=music&entity=song&attribute=artistTerm&limit=350&country={0}&term={1}";
        private const string SearchAlbumUrlTemplate = "https://itunes.apple.com/search?media=music&entity=song&attribute=albumTerm&limit=100&country={0}&term={1}";

        /// <summary>
        /// Length of the default country list built by OrganizeCountriesOrder. The table has far
        /// more rows, so the list always fills.
        /// </summary>
        private const int CountriesToSearchCount = 10;
        #endregion
        
        #region members
        BackgroundSearchContext _backgroundSearchContext;
        /// <summary>
        /// Default country order, computed once in the constructor and returned as-is by
        /// FilterCountries when the caller gives no usable codes.
        /// </summary>
        string[] _countriesToSearch;

        /// <summary>
        /// Index of the search context being consumed. Reset sets it to -1 so that the first
        /// increment in PrepareRawData selects context 0.
        /// </summary>
        int _searchContextIndex;
        string _rawData;
        /// <summary>
        /// Read position in _rawData. Any negative value means the current body is used up or
        /// unusable, and PrepareRawData must move on to the next context.
        /// </summary>
        int _rawIndex;
        /// <summary>
        /// Value of the body's "resultCount" field. GetNextRawResult stops after this many objects
        /// even if more braces follow.
        /// </summary>
        int _resultsCount;
        int _resultsStartIndex;
        int _resultsEndIndex;
        /// <summary>
        /// Objects already cut from the current body. PrepareRawData resets it to zero for each new
        /// body.
        /// </summary>
        int _processedResultsCount;
        
        #endregion
        
        #region C'tor
        /// <summary>
        /// jamLanguage must be a culture name that CultureInfo accepts, such as "fr-FR". An unknown
        /// name makes the CultureInfo constructor throw, and construction fails.
        /// </summary>
        public AppleTunesTracksProvider(string jamLanguage)
        {
            _countriesToSearch = new string[CountriesToSearchCount];

            OrganizeCountriesOrder(jamLanguage);

            // With no context, GetNextTrack returns false until Initialize is called.
            _backgroundSearchContext = null;
        }
        
        #endregion

        #region Public functions
        /// <summary>
        /// Free-text search. Album is null, so each country gets an artist-attribute URL and an
        /// all-fields URL.
        /// </summary>
        public void Initialize(string query, string[] countries = null, WebHelper.WebContext webContext = null)
        {
            CommonInitialize(query, null, null, countries, webContext);
        }

        /// <summary>
        /// Album search. Album picks the album-term URLs, and artist together with album turns on
        /// exact-match filtering in GetAppleTrack.
        /// </summary>
        public void Initialize(string artist, string album, string[] countries = null, WebHelper.WebContext webContext = null)
        {
            CommonInitialize(null, artist, album, countries, webContext);
        }

        /// <summary>
        /// Cancels any running search and clears the consumer cursor. GetNextTrack then returns
        /// false until the next Initialize.
        /// </summary>
        public void Reset()
        {
            if (_backgroundSearchContext != null)
            {
                // The background task checks this token before each download and stops early. Its
                // context stays alive through the task's own reference.
                _backgroundSearchContext.CancellationSource.Cancel();
                _backgroundSearchContext = null;
            }

            _searchContextIndex = -1;
            _rawData = "";
            _rawIndex = -1;
            _resultsCount = 0;
            _resultsStartIndex = -1;
            _resultsEndIndex = -1;
            _processedResultsCount = 0;
        }

        /// <summary>
        /// Blocks the caller while the needed download is still running. It returns false only when
        /// every context has been consumed or no search is active. On true, track is non-null.
        /// </summary>
        public bool GetNextTrack(out AppleTunesTrack track)
        {
            track = null;

            if (_backgroundSearchContext == null)
                return false;
            
            while(true)
            {
                // Loads the next body when the current one is used up. It fails only when no
                // contexts remain.
                if (!PrepareRawData())
                    return false;

                // A null result here sets _rawIndex to -1, so the next pass of the loop moves on
                // to the next context.
                var rawResult = GetNextRawResult();
                if (rawResult != null)
                {
                    // A null track means a parse failure or a filter mismatch. That object is
                    // skipped and the loop tries the next one.
                    track = GetAppleTrack(rawResult);
                    if (track != null)
                        break;
                }
            }

            return true;
        }

        #endregion

        #region Private functions

        /// <summary>
        /// Returns the region part of a two-part culture name, for example "en-US" gives "US". A
        /// neutral name such as "en", or a name with three parts, gives "".
        /// </summary>
        private static string GetCountryFromCultureInfo(CultureInfo cultureInfo)
        {
            if (cultureInfo == null)
                return "";
            if (cultureInfo.TextInfo.CultureName == null)
                return "";
            var cultureStrings = cultureInfo.TextInfo.CultureName.Split('-');
            if (cultureStrings.Length == 2)
                return cultureStrings[1];
            return "";
        }

        /// <summary>
        /// Builds the default list in this order: the current culture's country if the table has
        /// it, otherwise US; then the country of jamLanguage if new; then table rows until all 10
        /// slots are full. For example, with current culture de-DE and jamLanguage fr-FR the list
        /// is DE, FR, US, GB, RU, IT, ES, AT, NL, BR.
        /// </summary>
        private void OrganizeCountriesOrder(string jamLanguage)
        {
            int currIndex = 0;
            var addedCountries = new HashSet<string>();

            // The Windows form culture
            var windowsCulture = CultureInfo.CurrentCulture;
            var windowsCountry = GetCountryFromCultureInfo(windowsCulture);
            if (AvailableCountryCodes.Contains(windowsCountry))
            {
                _countriesToSearch[currIndex++] = windowsCountry;
                addedCountries.Add(windowsCountry);
            }

            // United States, when the Windows country is not available
            if (!addedCountries.Contains(windowsCountry))
            {
                _countriesToSearch[currIndex++] = "US";
                addedCountries.Add("US");
            }

            // The mp3jam language / mp3jam country
            var jamCulture = new CultureInfo(jamLanguage);
            var jamCountry = GetCountryFromCultureInfo(jamCulture);
            if (AvailableCountryCodes.Contains(jamCountry))
            {
                if (!addedCountries.Contains(jamCountry))
                {
                    _countriesToSearch[currIndex++] = jamCountry;
                    addedCountries.Add(jamCountry);
                }
            }

            // Add remaining countries in table order
            for (int i = 0; i < AvailableCountries.GetLength(0) && currIndex < _countriesToSearch.Length; i++)
            {
                // A set is used to skip codes already placed by the earlier steps, so no code
                // appears twice.
                var candidate = AvailableCountries[i, 1];
                if (!addedCountries.Contains(candidate))
                {
                    _countriesToSearch[currIndex++] = candidate;
                    addedCountries.Add(candidate);
                }
            }
        }

        /// <summary>
        /// Keeps the caller's valid codes in their given order, duplicates included. A null, empty
        /// or fully invalid list falls back to the shared default array, which callers only read.
        /// </summary>
        private string[] FilterCountries(string[] countries)
        {
            if (countries == null || countries.Length == 0)
                // No specific countries: return the default countries
                return _countriesToSearch;

            // Use input countries
            var filteredCountries = countries.Where(c => AvailableCountryCodes.Contains(c));
            var finalCountries = filteredCountries.ToArray();
            if (finalCountries.Length == 0)
                // No candidate countries from input: return the default countries
                return _countriesToSearch;

            return finalCountries;
        }
        
        /// <summary>
        /// Produces two contexts per country. The even slot holds the artist-attribute search and
        /// the odd slot the all-fields search. For example, US and GB give US-artist, US-all,
        /// GB-artist, GB-all, and the consumer reads them in that order.
        /// </summary>
        private SingleSearchContext[] CreateSearchContextsForQuery(string[] countries, string query)
        {
            // Percent-encodes the term so spaces and reserved characters cannot break the query
            // string, for example a space becomes %20.
            var escapedQuery = Uri.EscapeDataString(query);
            var searchContexts = new SingleSearchContext[countries.Length << 1];
            string country;
            // The null test stops the loop at the first empty slot of the countries array.
            for (int i = 0; i < countries.Length && (country = countries[i]) != null; i++)
            {
                // Artist search
                int searchContextIndex = i << 1;
                searchContexts[searchContextIndex] = new SingleSearchContext()
                    {
                        CountryCode = country,
                        SearchUrl = string.Format(SearchArtistUrlTemplate, country, escapedQuery),
                        RawData = "",
                        RawDataReady = new ManualResetEvent(false)
                    };

                // All fields search
                searchContextIndex = (i << 1) + 1;
                searchContexts[searchContextIndex] = new SingleSearchContext()
                {
                    CountryCode = country,
                    SearchUrl = string.Format(SearchUrlTemplate, country, escapedQuery),
                    RawData = "",
                    RawDataReady = new ManualResetEvent(false)
                };
            }
            return searchContexts;
        }

        /// <summary>
        /// One album-term context per country, kept in country order.
        /// </summary>
        private SingleSearchContext[] CreateSearchContextsForAlbum(string[] countries, string album)
        {
            var escapedQuery = Uri.EscapeDataString(album);
            var searchContexts = new SingleSearchContext[countries.Length];
            string country;
            for (int i = 0; i < countries.Length && (country = countries[i]) != null; i++)
            {
                searchContexts[i] = new SingleSearchContext()
                    {
                        CountryCode = country,
                        SearchUrl = string.Format(SearchAlbumUrlTemplate, country, escapedQuery),
                        RawData = "",
                        RawDataReady = new ManualResetEvent(false)
                    };
            }
            return searchContexts;
        }
        
        /// <summary>
        /// Reset runs first so a search already in flight is cancelled before its fields are
        /// replaced.
        /// </summary>
        private void CommonInitialize(string query, string artist, string album, string[] countries, WebHelper.WebContext webContext)
        {
            Reset();

            // DoBackgroundSearch takes this context as its state, so a later Initialize or Reset
            // cannot hand it another one.
            _backgroundSearchContext = new BackgroundSearchContext();

            // Query parameters
            _backgroundSearchContext.Query = query;
            _backgroundSearchContext.Artist = artist;
            _backgroundSearchContext.Album = album;

            // Cancellation
            _backgroundSearchContext.CancellationSource = new CancellationTokenSource();
            var cancellationToken = _backgroundSearchContext.CancellationSource.Token;

            // Web context
            _backgroundSearchContext.WebContext = new WebHelper.WebContext(webContext) {Cancellation = cancellationToken};
            // Caller cancellation is forwarded only when a caller token exists that can actually
            // fire.
            if (webContext == null || !webContext.Cancellation.CanBeCanceled)
            {
                // No web context to cancel: no need to register cancellation
                _backgroundSearchContext.WebContextCancellationWaitHandle = null;
            }
            else
            {
                // Context provided: All web contexts associated with this search
                // will also be marked as cancelled.
                // Register to given web context cancellation, and cancel our internal cancellation token accordingly.
                _backgroundSearchContext.WebContextCancellationWaitHandle = 
                    ThreadPool.RegisterWaitForSingleObject(
                        webContext.Cancellation.WaitHandle,
                        WebContextCancellationCallback,
                        _backgroundSearchContext.CancellationSource,
                        -1,
                        true);
            }

            // Countries
            var filteredCountries = FilterCountries(countries);

            // A null album means a query search. Otherwise the album-term URLs are used.
            _backgroundSearchContext.SearchContexts = album == null
                                                          ? CreateSearchContextsForQuery(filteredCountries, query)
                                                          : CreateSearchContextsForAlbum(filteredCountries, album);
            var backgroundSearchActionObj = new Action<object>(DoBackgroundSearch);
            // Passing the token means a search cancelled before the task starts never runs.
            // PrepareRawData also waits on that token, so the consumer is not left blocked.
            _backgroundSearchContext.SearchTask = System.Threading.Tasks.Task.Factory.StartNew(backgroundSearchActionObj, _backgroundSearchContext, cancellationToken);
        }

        /// <summary>
        /// Runs on a thread-pool thread when the caller's token is cancelled and cancels this
        /// search's token. An exception escaping a thread-pool callback would end the process, so
        /// all exceptions are swallowed.
        /// </summary>
        private void WebContextCancellationCallback(object state, bool timedOut)
        {
            try
            {
                var cancellationSource = state as CancellationTokenSource;
                if (cancellationSource != null)
                    cancellationSource.Cancel();
            }
            catch
            {
            } // [mp3jam] Don't let anything crash us 
        }

        /// <summary>
        /// Downloads the URLs one after another in consumer order, so the consumer can start on the
        /// first body while later ones are still loading.
        /// </summary>
        private void DoBackgroundSearch(object state)
        {
            var context = (BackgroundSearchContext)state;
            try
            {
                // Get cancellation token
                var cancellationToken = context.CancellationSource.Token;

                // Start background search
                var searchContexts = context.SearchContexts;
                for (int i = 0; i < searchContexts.Length; i++)
                {
                    var sctx = context.SearchContexts[i];
                    try
                    {
                        // Cancellation is checked only between downloads. A request already
                        // running is left to the web context's token.
                        if (cancellationToken.IsCancellationRequested)
                            break;
                        // The text is stored before the event is set. RawData is volatile, so the
                        // woken consumer reads the finished value.
                        sctx.RawData = WebHelper.GetAllWebContentAsText(sctx.SearchUrl, context.WebContext);
                    }
                    catch
                    {
                        // Any failure stores empty text, which the consumer treats as a context
                        // with no results.
                        sctx.RawData = "";
                    }
                    // Signal the download completion to any waiting thread
                    sctx.RawDataReady.Set();
                }

                // After a break, the remaining events were never set. They are all set here so
                // that no thread stays waiting on one.
                if (cancellationToken.IsCancellationRequested)
                {
                    // Signal completion to all waiting threads
                    for (int i = 0; i < searchContexts.Length; i++)
                    {
                        var sctx = context.SearchContexts[i];
                        sctx.RawDataReady.Set();
                    }
                }
            }
            finally
            {
                // Runs whatever happens above, so the caller's cancellation stops reaching this
                // search once it has finished.
                if (context.WebContextCancellationWaitHandle != null)
                {
                    // Stop propagating web context cancellation
                    context.WebContextCancellationWaitHandle.Unregister(null);
                    context.WebContextCancellationWaitHandle = null;
                }
            }
        }

        /// <summary>
        /// Reads the integer between the colon after "resultCount" and the next comma. For
        /// `"resultCount":50,` the text "50" is parsed, _resultsCount becomes 50, and _rawIndex
        /// moves just past the comma. Any missing piece or parse failure sets the count to 0 and
        /// _rawIndex to -1, so the body is skipped. Empty text is skipped the same way.
        /// </summary>
        private void UpdateResultsCount()
        {
            var resultCount_Title = "\"resultCount\"";
            int countTitleIndex = _rawData.IndexOf(resultCount_Title, StringComparison.Ordinal);
            if (countTitleIndex >= 0)
            {
                int colonIndex = _rawData.IndexOf(':', countTitleIndex + resultCount_Title.Length);
                if (colonIndex >= 0)
                {
                    colonIndex++;
                    int commaIndex = _rawData.IndexOf(',', colonIndex + 1);
                    if (commaIndex >= 0)
                    {
                        var strCount = _rawData.Substring(colonIndex, commaIndex - colonIndex);
                        int count;
                        // Leading and trailing whitespace is allowed, so `"resultCount": 7 ,` also
                        // parses. The invariant culture keeps the digit rules independent of the
                        // user's locale.
                        if (int.TryParse(strCount, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out count))
                        {
                            _rawIndex = commaIndex + 1;
                            _resultsCount = count;
                            return;
                        }
                    }
                }
            }

            _resultsCount = 0;
            _rawIndex = -1;
        }

        /// <summary>
        /// Finds "results", the colon after it, then the opening '['. Item text starts just after
        /// that bracket. The end is found from the back: the last '}' closes the outer object, and
        /// the last ']' before it closes the array. On success _rawIndex points at the first item.
        /// </summary>
        private void UpdateEntriesIndexes()
        {
            var results_Title = "\"results\"";
            // The search starts from _rawIndex, which UpdateResultsCount left just past the count
            // field.
            int resultTitleIndex = _rawData.IndexOf(results_Title, _rawIndex, StringComparison.Ordinal);
            if (resultTitleIndex >= 0)
            {
                resultTitleIndex = _rawData.IndexOf(':', resultTitleIndex + results_Title.Length);
                if (resultTitleIndex >= 0)
                {
                    resultTitleIndex = _rawData.IndexOf('[', resultTitleIndex + 1);
                    if (resultTitleIndex >= 0)
                    {
                        _resultsStartIndex = resultTitleIndex + 1;
                        resultTitleIndex = _rawData.LastIndexOf('}');
                        if (resultTitleIndex >= 0)
                        {
                            resultTitleIndex = _rawData.LastIndexOf(']', resultTitleIndex - 1);
                            if (resultTitleIndex >= 0)
                            {
                                _resultsEndIndex = resultTitleIndex - 1;
                                // An empty array such as `"results":[]` puts the end one character
                                // before the start. That fails this test, and the body is skipped.
                                if (_resultsEndIndex >= _resultsStartIndex)
                                {
                                    // Success
                                    _rawIndex = _resultsStartIndex;
                                    return;
                                }
                            }
                        }
                    }
                }
            }

            _resultsStartIndex = -1;
            _resultsEndIndex = -1;
            _rawIndex = -1;
        }

        /// <summary>
        /// Does nothing while the current body still has a valid read position. Otherwise it
        /// advances through contexts until one yields a usable results array, and returns false
        /// once the list runs out.
        /// </summary>
        private bool PrepareRawData()
        {
            while (_rawIndex < 0)
            {
                var searchContexts = _backgroundSearchContext.SearchContexts;

                _searchContextIndex++;
                if (_searchContextIndex >= searchContexts.Length)
                    return false;

                var searchContext = searchContexts[_searchContextIndex];
                // Wakes on either the download being ready or cancellation. After cancellation, a
                // context whose download stored nothing still holds its empty initial text, and
                // the checks below skip it.
                WaitHandle.WaitAny(
                    new[]
                        {
                            searchContext.RawDataReady,
                            _backgroundSearchContext.CancellationSource.Token.WaitHandle
                        });
                _rawData = searchContext.RawData;

                // The count is parsed first because UpdateEntriesIndexes starts its search from
                // the position this call leaves behind.
                UpdateResultsCount();
                if (_rawIndex >= 0)
                {
                    UpdateEntriesIndexes();
                    if (_rawIndex >= 0)
                    {
                        _processedResultsCount = 0;
                        break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the index of the first '}' that is not inside a double-quoted string, or -1. A
        /// quote counts as closing only when the character before it is not a backslash. In
        /// `{"t":"a}b"}` the brace inside "a}b" is ignored and the final brace is returned.
        /// </summary>
        private int GetResultEndIndex(int resultStartIndex)
        {
            char prev = '\0';
            // The idea here is simple since we don't have full JSON on each result set: we try to find a '}'
            bool isQuoteStarted = false;
            for (int i = resultStartIndex; i < _rawData.Length; i++)
            {
                var c = _rawData[i];
                if (isQuoteStarted)
                {
                    // Inside quote. Check if end-of-quote
                    if (c == '\"' && prev != '\\')
                        isQuoteStarted = false;
                }
                else
                {
                    if (c == '\"')
                        // Inside quote start
                        isQuoteStarted = true;
                    else if (c == '}')
                        // Success. Result found
                        return i;
                }
                // The previous character is tracked only so that an escaped quote such as \" does
                // not end a string.
                prev = c;
            }
            return -1; // Not found
        }

        private string GetNextRawResult()
        {
            // This do/while(false) acts as a block that break can leave. Every failure falls
            // through to the reset below.
            do
            {
                if (_processedResultsCount < _resultsCount)
                {
                    // The next object begins at the first '{' after the read position, which skips
                    // the commas and whitespace between items.
                    int resultIndex = _rawData.IndexOf('{', _rawIndex);
                    if (resultIndex < 0)
                        break;

                    int resultEndIndex = GetResultEndIndex(resultIndex + 1 /* A '{' is part of the condition */);
                    if (resultEndIndex < 0 || resultEndIndex < resultIndex)
                        break;

                    // The substring includes both braces, so GetAppleTrack receives one complete
                    // JSON object.
                    var rawResult = _rawData.Substring(resultIndex, resultEndIndex - resultIndex + 1);

                    _processedResultsCount++;
                    _rawIndex = resultEndIndex + 1;
                    return rawResult;
                }
            } while (false);

            // Marking the body as used up makes PrepareRawData move to the next context on its
            // next call.
            _rawIndex = -1;
            return null;
        }

        /// <summary>
        /// Any exception while parsing or reading the object, for example from the SharpJSON
        /// getters, returns null. GetNextTrack treats null as "skip this result".
        /// </summary>
        private AppleTunesTrack GetAppleTrack(string rawResult)
        {
            try
            {
                var jsonObj = new SharpJSON.JSONObject(rawResult);

                // Create and extract base fields
                var resultObj = new AppleTunesTrack();
                resultObj.ArtistName = jsonObj.GetString("artistName");
                // A missing collectionName becomes "". Only a real mismatch with the requested
                // album then fails the filter below.
                resultObj.AlbumName = jsonObj.GetStringDefault("collectionName", "");

                // Filter by artist + album if needed
                if (_backgroundSearchContext.Artist != null && _backgroundSearchContext.Album != null &&
                    (_backgroundSearchContext.Artist != resultObj.ArtistName || _backgroundSearchContext.Album != resultObj.AlbumName))
                    return null;
                
                resultObj.TrackName = jsonObj.GetString("trackName");
                
                int durationMilliseconds = jsonObj.GetInt("trackTimeMillis");
                // Milliseconds go straight into a TimeSpan, for example 215000 gives 3 minutes 35
                // seconds.
                resultObj.Duration = new TimeSpan(0, 0, 0, 0, durationMilliseconds);

                var releaseDate = jsonObj.GetStringDefault("releaseDate", null);
                DateTime parsedReleaseDate;
                // DateTime.TryParse uses the current culture's rules. An absent, empty or
                // unparsable date leaves AlbumYear null instead of failing the track.
                if (!string.IsNullOrEmpty(releaseDate) && DateTime.TryParse(releaseDate, out parsedReleaseDate))
                {
                    // Converting to UTC gives the year of the timestamp itself rather than of the
                    // local clock, which matters when the value sits near a year boundary.
                    var parsedReleaseDateUniversal = parsedReleaseDate.ToUniversalTime();
                    resultObj.AlbumYear = parsedReleaseDateUniversal.Year;
                }
                else
                    resultObj.AlbumYear = null;

                resultObj.TrackNumber = jsonObj.GetInt("trackNumber");
                // _searchContextIndex still points at the context whose body produced this object,
                // so each track carries the storefront country it came from.
                resultObj.Country = _backgroundSearchContext.SearchContexts[_searchContextIndex].CountryCode;
                
                return resultObj;
            }
            catch
            {
                return null;
            }
        }
        #endregion
    }
}
