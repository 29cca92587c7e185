/*
 * Groups the process and network services behind one object.
 */
namespace taltarex.Downloader.Infrastructure.Abstract
{
    public interface IInfrastructure
    {
        IProcessInfrastructure ProcessInfrastructure { get; }
        INetworkInfrastructure NetworkInfrastructure { get; }
    }
}
