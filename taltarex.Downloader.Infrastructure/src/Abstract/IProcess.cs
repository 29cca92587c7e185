/*
 * Wraps a running process: wait for its exit, read its output and exit code.
 */
using System;
using System.IO;

namespace taltarex.Downloader.Infrastructure.Abstract
{
    public interface IProcess: IDisposable
    {
        void Start();
        void WaitForExit();
        void WaitForExit(int milliseconds);
        StreamReader StandardOutput { get; }
        int ExitCode { get; }
    }
}
