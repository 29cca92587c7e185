/*
 * Builds content searchers by calling a supplied delegate, which lets any construction logic act
 * as an IContentSearcherFactory. The constructor rejects a null delegate, and Create returns
 * whatever that delegate returns.
 */
using System;
using taltarex.Downloader.PluginCommons;

namespace taltarex.Downloader.UI.Search
{
    public class ContentSearcherDelegatedFactory : IContentSearcherFactory
    {
        private Func<IContentSearcher> _creationMethod;

        public ContentSearcherDelegatedFactory(Func<IContentSearcher> creationMethod)
        {
            if (creationMethod == null)
            {
                throw new ArgumentNullException("creationMethod");
            }
            _creationMethod = creationMethod;
        }

        public IContentSearcher Create()
        {
            return _creationMethod.Invoke();
        }
    }
}
