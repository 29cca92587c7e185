// Stand-in for BASS.NET (the Un4seen.Bass audio engine), which no package serves: the members
// that the program calls. A decoding channel decodes its file with Debian's ffmpeg, and the
// encoders hand on to lame and ffmpeg; there is no sound device here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace Un4seen.Bass
{
    [Flags]
    public enum BASSFlag
    {
        BASS_DEFAULT = 0,
        BASS_SAMPLE_FLOAT = 1,
        BASS_STREAM_DECODE = 2
    }

    public enum BASSError
    {
        BASS_OK,
        BASS_ERROR_FILEOPEN,
        BASS_ERROR_HANDLE
    }

    public enum BASSActive
    {
        BASS_ACTIVE_STOPPED,
        BASS_ACTIVE_PLAYING
    }

    public static class Bass
    {
        private static readonly Dictionary<int, Channel> Channels = new Dictionary<int, Channel>();
        private static int _lastHandle;

        [ThreadStatic]
        private static BASSError _error;

        /// <summary>
        /// The error of the last call on this thread that failed.
        /// </summary>
        public static BASSError BASS_ErrorGetCode()
        {
            return _error;
        }

        /// <summary>
        /// In bytes of decoded samples; -1 for an unknown handle.
        /// </summary>
        public static long BASS_ChannelGetLength(int handle)
        {
            Channel channel = Get(handle);
            return channel == null ? -1 : channel.Length;
        }

        public static BASSActive BASS_ChannelIsActive(int handle)
        {
            Channel channel = Get(handle);
            return channel != null && !channel.Ended ? BASSActive.BASS_ACTIVE_PLAYING : BASSActive.BASS_ACTIVE_STOPPED;
        }

        /// <summary>
        /// Decodes up to length bytes (whole sample frames) into the buffer; 0 once the channel
        /// has ended, -1 for an unknown handle.
        /// </summary>
        public static int BASS_ChannelGetData(int handle, IntPtr buffer, int length)
        {
            Channel channel = Get(handle);
            return channel == null ? -1 : channel.Read(buffer, length);
        }

        public static bool BASS_StreamFree(int handle)
        {
            Channel channel = Get(handle);
            if (channel == null)
            {
                return false;
            }
            lock (Channels)
            {
                Channels.Remove(handle);
            }
            channel.Dispose();
            return true;
        }

        internal static int Add(Channel channel)
        {
            lock (Channels)
            {
                Channels[++_lastHandle] = channel;
                return _lastHandle;
            }
        }

        internal static Channel Get(int handle)
        {
            lock (Channels)
            {
                Channel channel;
                if (Channels.TryGetValue(handle, out channel))
                {
                    return channel;
                }
            }
            _error = BASSError.BASS_ERROR_HANDLE;
            return null;
        }

        internal static int Fail(BASSError error)
        {
            _error = error;
            return 0;
        }
    }

    /// <summary>
    /// A decoding channel over a file: ffmpeg decodes it to raw samples (32-bit float or 16-bit)
    /// at the file's own rate and channel count, and each block read is also handed to the
    /// encoders that listen.
    /// </summary>
    internal class Channel : IDisposable
    {
        private readonly string _file;
        private Process _decoder;

        public readonly bool Float;
        public readonly int SampleRate;
        public readonly int Channels;
        public readonly long Length;
        public bool Ended { get; private set; }
        public event Action<byte[], int> Decoded;

        private Channel(string file, bool floatSamples, Ffmpeg.Info info)
        {
            _file = file;
            Float = floatSamples;
            SampleRate = info.SampleRate;
            Channels = info.Channels;
            Length = (long)(info.Duration * SampleRate) * FrameSize;
        }

        public int FrameSize
        {
            get { return Channels * (Float ? 4 : 2); }
        }

        /// <summary>
        /// Null when the file cannot be opened or holds no audio.
        /// </summary>
        public static Channel Open(string file, bool floatSamples)
        {
            Ffmpeg.Info info = Ffmpeg.Probe(file);
            return info == null || info.Channels == 0 ? null : new Channel(file, floatSamples, info);
        }

        public int Read(IntPtr buffer, int length)
        {
            if (_decoder == null)
            {
                _decoder = Ffmpeg.Start("ffmpeg", "-nostdin -v error -i \"" + _file + "\" -vn -f " + (Float ? "f32le" : "s16le") + " -", false);
            }
            var data = new byte[length - length % FrameSize];
            int total = 0;
            int read;
            while (total < data.Length && (read = _decoder.StandardOutput.BaseStream.Read(data, total, data.Length - total)) > 0)
            {
                total += read;
            }
            if (total == 0)
            {
                Ended = true;
                return 0;
            }
            Marshal.Copy(data, 0, buffer, total);
            Decoded?.Invoke(data, total);
            return total;
        }

        public void Dispose()
        {
            if (_decoder != null)
            {
                if (!_decoder.HasExited)
                {
                    _decoder.Kill();
                }
                _decoder.Dispose();
            }
        }
    }

    /// <summary>
    /// Runs Debian's ffmpeg, ffprobe and lame.
    /// </summary>
    internal static class Ffmpeg
    {
        public class Info
        {
            public int SampleRate;
            public int Channels;
            public double Duration;
        }

        public static Process Start(string program, string arguments, bool input)
        {
            return Process.Start(new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = input,
                RedirectStandardOutput = !input
            });
        }

        /// <summary>
        /// The first audio stream's rate and channels and the file's duration in seconds; null
        /// when ffprobe cannot read the file.
        /// </summary>
        public static Info Probe(string file)
        {
            if (!File.Exists(file))
            {
                return null;
            }
            using (Process probe = Start("ffprobe", "-v error -select_streams a:0 -show_entries stream=sample_rate,channels:format=duration -of default=nw=1 \"" + file + "\"", false))
            {
                string output = probe.StandardOutput.ReadToEnd();
                probe.WaitForExit();
                if (probe.ExitCode != 0)
                {
                    return null;
                }
                var info = new Info();
                foreach (string line in output.Split('\n'))
                {
                    string[] pair = line.Trim().Split('=');
                    if (pair.Length != 2 || pair[1] == "N/A")
                    {
                        continue;
                    }
                    switch (pair[0])
                    {
                        case "sample_rate": info.SampleRate = int.Parse(pair[1], CultureInfo.InvariantCulture); break;
                        case "channels": info.Channels = int.Parse(pair[1], CultureInfo.InvariantCulture); break;
                        case "duration": info.Duration = double.Parse(pair[1], CultureInfo.InvariantCulture); break;
                    }
                }
                return info;
            }
        }
    }
}
