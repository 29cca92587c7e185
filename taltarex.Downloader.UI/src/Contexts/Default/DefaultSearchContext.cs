/*
 * Creates the search context: an info search controller whose searchers come from a factory given
 * the whole application context, and a cover validator backed by a normal-size cover provider.
 */
using taltarex.Downloader.UI.Search;
using taltarex.Downloader.UI.Tools;
using taltarex.Downloader.InfoSearch;
using CoverProvider = taltarex.Models.CoverProvider;
using CoverStorage = taltarex.Models.CoverStorage;

namespace taltarex.Downloader.UI.Contexts.Default
{
    internal class DefaultSearchContext : ISearchContext
    {
        private readonly IApplicationContext _applicationContext;

        public DefaultSearchContext(IApplicationContext applicationContext)
        {
            _applicationContext = applicationContext;
            InitializeContext();
        }
        
        public IInfoSearchController InfoSearchController { get; private set; }

        public ICoverValidator CoverValidator { get; private set; }

        private void InitializeContext()
        {
            var provider = new InfoSearcherContextDependedFactory(_applicationContext);
            InfoSearchController = new InfoSearchController(provider);

            // Unlike the history context, this cover storage uses its default constructor instead
            // of the memory-only mode, and covers are requested at normal size instead of small.
            var coverWrapper = new CoverProviderWrapper(new CoverProvider(new CoverStorage(), CoverProvider.CoverSize.Normal, true));
            CoverValidator = new CoverValidator(coverWrapper);
        }
    }
}
