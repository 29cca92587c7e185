/*
 * Holds the process and network services given at construction and hands them back unchanged
 * through its properties.
 */
using taltarex.Downloader.Infrastructure.Abstract;

namespace taltarex.Downloader.Infrastructure.Implementation
{
    public class Infrastructure : IInfrastructure
    {
        private IProcessInfrastructure _processInfrastructure;
        private INetworkInfrastructure _networkInfrastructure;

        /// <summary>
        /// Both arguments default to null and no fallback is created, so an omitted service reads
        /// back as null.
        /// </summary>
        public Infrastructure(
            IProcessInfrastructure processInfrastructure = null, INetworkInfrastructure networkInfrastructure = null)
        {
            _processInfrastructure = processInfrastructure;
            _networkInfrastructure = networkInfrastructure;
        }

        public IProcessInfrastructure ProcessInfrastructure
        {
            get { return _processInfrastructure; }
        }

        public INetworkInfrastructure NetworkInfrastructure
        {
            get { return _networkInfrastructure; }
        }
    }
}
