/*
 * Builds the info searcher for the application's current experiment case: case0 gets
 * AdvancedLastFmInfoSearcher and case1 gets DeezerInfoSearcher.
 */
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.UI.Contexts;


namespace taltarex.Downloader.UI.Search
{
    using System;

    public class InfoSearcherContextDependedFactory : IInfoSearcherFactory
    {
        //----------------------------------------------------------------------
        private readonly IApplicationContext _applicationContext;

        //----------------------------------------------------------------------
        public InfoSearcherContextDependedFactory(IApplicationContext applicationContext)
        {
            // The context is kept so the case is read again on every Create, not fixed when the
            // factory is built.
            _applicationContext = applicationContext;
        }

        //----------------------------------------------------------------------
        public IInfoSearcher Create()
        {
            IInfoSearcher result;
            // Each call returns a new instance, so searchers are never shared between callers.
            switch (_applicationContext.StatisticsContext.CurrentCase)
            {
                case SCollector.ExperimentCase.case0:
                    result = new AdvancedLastFmInfoSearcher();
                    break;
                case SCollector.ExperimentCase.case1:
                    result = new DeezerInfoSearcher();
                    break;
                default:
                    // Any case besides the two listed throws, so a new experiment case must be
                    // added here.
                    throw new ArgumentOutOfRangeException();
            }
            return result;
        }
    }
}
