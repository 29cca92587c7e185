/*
 * Launches a process from start settings and returns it wrapped.
 */
using System.Diagnostics;

namespace taltarex.Downloader.Infrastructure.Abstract
{
    public interface IProcessInfrastructure
    {
        IProcess Start(ProcessStartInfo startInfo);
    }
}
