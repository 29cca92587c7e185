/*
 * Starts OS processes through System.Diagnostics and wraps each in a Process class that forwards
 * every IProcess member to the underlying process object.
 */
using System.Diagnostics;
using taltarex.Downloader.Infrastructure.Abstract;

namespace taltarex.Downloader.Infrastructure.Implementation
{
    public class ProcessInfrastructure : IProcessInfrastructure
    {
        /// <summary>
        /// Process.Start launches the process at once, so the wrapper returned already refers to a
        /// running process; it holds whatever Start returns.
        /// </summary>
        public IProcess Start(ProcessStartInfo startInfo)
        {
            return new Process(System.Diagnostics.Process.Start(startInfo));
        }
    }

    class Process : IProcess
    {
        private System.Diagnostics.Process _process;

        public Process(System.Diagnostics.Process process)
        {
            _process = process;
        }

        public int ExitCode
        {
            get
            {
                return _process.ExitCode;
            }
        }

        /// <summary>
        /// Readable only when the start info redirected standard output; otherwise the underlying
        /// property throws.
        /// </summary>
        public System.IO.StreamReader StandardOutput
        {
            get { return _process.StandardOutput; }
        }

        public void Dispose()
        {
            _process.Dispose();
        }

        public void WaitForExit()
        {
            _process.WaitForExit();
        }

        public void WaitForExit(int milliseconds)
        {
            _process.WaitForExit(milliseconds);
        }

        public void Start()
        {
            _process.Start();
        }
    }
}
