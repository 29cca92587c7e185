/*
 * Produces a fingerprint for an entry. It obtains a local copy of the entry's track through the
 * track provider, runs fpcalc on that file with -raw and the track length, and parses the
 * comma-separated numbers after FINGERPRINT= in fpcalc's standard output into a uint array. Each
 * obtained track path is attached to the entry and recorded, and ClearCache deletes all recorded
 * files and then forgets them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using taltarex.Downloader.Infrastructure.Abstract;
using taltarex.Downloader.YoutubeContentSearcher.Entries;

namespace taltarex.Downloader.YoutubeContentSearcher.Fingerprints
{
    /* Provides fingerprint of track using fpcalc.exe
       Fpcalc used for creating fingerprint of track with its output stream
    */

    public class FpcalcFingerprintProvider : IFingerprintsProvider, ICacheble
    {
        #region - - - - - - Constants - - - - - -

        private const string FpcalcArgumentsTemplate = "-raw -length {0} \"{1}\"";
        private const string FingerprintsStart = "FINGERPRINT=";

        #endregion

        #region - - - - - - Fields - - - - - -

        private ITrackProvider _trackProvider = null;
        private IInfrastructure _infrastructure = null;
        private string _fpcalcPath = null;
        private List<string> _cachedFilesPaths;

        #endregion

        #region - - - - - - Constructors - - - - - -

        public FpcalcFingerprintProvider(string fpcalcPath, ITrackProvider trackProvider, IInfrastructure infrastructure)
        {
            _trackProvider = trackProvider;
            _infrastructure = infrastructure;
            _fpcalcPath = fpcalcPath;

            _cachedFilesPaths = new List<string>();
        }

        #endregion

        #region - - - - - - Public methods - - - - - -

        #region - - - IFingerprintsProvider implementation - - - 

        /// <summary>
        /// Returns null when no local track is obtained. Otherwise the entry gets its LocalEntry
        /// and the path is recorded before fpcalc runs, so the file is still deleted by ClearCache
        /// if fingerprinting throws.
        /// </summary>
        public object ComputeFingerprint(IEntry entry)
        {
            var localEntry = _trackProvider.ObtainTrack(entry);
            if (localEntry == null)
            {
                return null;
            }

            entry.LocalEntry = localEntry;
            _cachedFilesPaths.Add(entry.LocalEntry.TrackPath);
            // Example: length 180 and path a b.mp3 give -raw -length 180 "a b.mp3". The quotes
            // keep a path with spaces as one argument.
            string argument = string.Format(FpcalcArgumentsTemplate, localEntry.TrackLength, localEntry.TrackPath);
            // StandardOutput is only readable when it is redirected, and redirection requires
            // UseShellExecute to be false.
            var processStartInfo = new ProcessStartInfo(_fpcalcPath, argument)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            uint result = 0;
            uint[] fingerprintArray = null;
            List<uint> fingerprintList = new List<uint>();
            string output = String.Empty;

            using (var process = _infrastructure.ProcessInfrastructure.Start(processStartInfo))
            {
                using (var processStream = process.StandardOutput)
                {
                    // All output is read before WaitForExit, so the child cannot block on a full
                    // output pipe while this side waits for it.
                    output = processStream.ReadToEnd();
                    // Only spaces are trimmed. A trailing line break stays on the last number,
                    // which int.Parse tolerates as trailing whitespace.
                    output = output.Trim(new[] { ' ' });
                    int fingerprintStartIndex = output.IndexOf(FingerprintsStart);
                    if (fingerprintStartIndex != -1)
                    {
                        // Everything from the marker to the end of the output is taken and then
                        // split on commas after the marker text is removed.
                        var str = output.Substring(fingerprintStartIndex);
                        str = str.Remove(0, FingerprintsStart.Length);
                        List<string> fingerprintStringList = str.Split(new[] { ',' }).ToList();
                        foreach (var uintString in fingerprintStringList)
                        {
                            // Each value is parsed as a signed int and cast to uint, which keeps
                            // its bit pattern: "-1" becomes 4294967295. Non-numeric text throws
                            // FormatException, and values outside int range throw
                            // OverflowException.
                            result = (uint)int.Parse(uintString);
                            fingerprintList.Add(result);
                        }
                    }
                    else
                    {
                        // At most the first 50 characters of the output are put into the message.
                        throw new FormatException("Fpcalc output stream has invalid format: " + output.Substring(0, output.Length > 50 ? 50 : output.Length));
                    }
                }
                // The exit code is checked only after parsing succeeds. A non-zero code throws
                // even when a fingerprint was read.
                process.WaitForExit();
                int exitCode = process.ExitCode;
                if (exitCode != 0)
                {
                    throw new ApplicationException("Fpcalc exit code is not zero");
                }
            }

            // A uint array is returned; the comparers read it as int[], which the runtime allows
            // for arrays of the same element size.
            fingerprintArray = fingerprintList.ToArray();
            return fingerprintArray;
        }

        #endregion

        #region - - - ICacheble implementaion - - -

        public void ClearCache()
        {
            // Delete failures are ignored, and the list is cleared afterwards anyway, so a file
            // that could not be deleted is no longer tracked.
            foreach (var filePath in _cachedFilesPaths)
            {
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception)
                {
                }
            }

            _cachedFilesPaths.Clear();
        }

        #endregion

        #endregion
    }
}
