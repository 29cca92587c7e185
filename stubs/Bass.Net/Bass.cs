// Stand-in for BASS.NET (the Un4seen.Bass audio engine), which no package serves: the members
// that the program calls. A decoding channel decodes its file with Debian's ffmpeg, and the
// encoders hand on to lame and ffmpeg. There is no sound device here: a playing channel's position
// runs with the clock and nothing is heard; a web stream is fetched into a temporary file.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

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
        BASS_ERROR_HANDLE,
        BASS_ERROR_DEVICE
    }

    public enum BASSActive
    {
        BASS_ACTIVE_STOPPED,
        BASS_ACTIVE_PLAYING,
        BASS_ACTIVE_PAUSED
    }

    public enum BASSInit
    {
        BASS_DEVICE_DEFAULT
    }

    public enum BASSConfig
    {
        BASS_CONFIG_NET_TIMEOUT,
        BASS_CONFIG_MP4_VIDEO,
        BASS_CONFIG_AAC_MP4
    }

    public enum BASSAttribute
    {
        BASS_ATTRIB_VOL
    }

    public enum BASSStreamFilePosition
    {
        BASS_FILEPOS_DOWNLOAD,
        BASS_FILEPOS_END
    }

    public delegate void DOWNLOADPROC(IntPtr buffer, int length, IntPtr user);

    public static class BassNet
    {
        /// <summary>
        /// The registration only keeps the real library from showing its notice; nothing to do here.
        /// </summary>
        public static void Registration(string email, string registrationKey)
        {
        }

        public static bool UseBrokenLatin1Behavior { get; set; }
    }

    public static class Bass
    {
        private static readonly Dictionary<int, Channel> Channels = new Dictionary<int, Channel>();
        private static readonly Dictionary<BASSConfig, int> Config = new Dictionary<BASSConfig, int>();
        private static int _lastHandle;

        /// <summary>
        /// There is no sound device here: the default one (-1) cannot be opened, device 0 (no
        /// sound) can.
        /// </summary>
        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win)
        {
            if (device != 0)
            {
                Fail(BASSError.BASS_ERROR_DEVICE);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Kept; the fetch of web streams reads BASS_CONFIG_NET_TIMEOUT (milliseconds).
        /// </summary>
        public static bool BASS_SetConfig(BASSConfig option, int newValue)
        {
            lock (Config)
            {
                Config[option] = newValue;
            }
            return true;
        }

        public static bool BASS_SetConfig(BASSConfig option, bool newValue)
        {
            return BASS_SetConfig(option, newValue ? 1 : 0);
        }

        /// <summary>
        /// A channel to play a local file (callers pass 0, 0 for the whole file); 0 when it cannot
        /// be opened.
        /// </summary>
        public static int BASS_StreamCreateFile(string file, long offset, long length, BASSFlag flags)
        {
            Channel channel = Channel.Open(file, flags);
            return channel == null ? Fail(BASSError.BASS_ERROR_FILEOPEN) : Add(channel);
        }

        /// <summary>
        /// A channel to play a web file, through the process's proxy. Returns once the part fetched
        /// so far gives the stream's format and length, and fetches the rest in the background
        /// (BASS_StreamGetFilePosition tells how far); 0 when it cannot be fetched or read. The
        /// program passes no proc, so none is called.
        /// </summary>
        public static int BASS_StreamCreateURL(string url, int offset, BASSFlag flags, DOWNLOADPROC proc, IntPtr user)
        {
            int timeout;
            lock (Config)
            {
                Config.TryGetValue(BASSConfig.BASS_CONFIG_NET_TIMEOUT, out timeout);
            }
            Channel channel = Channel.Fetch(url, flags, timeout);
            return channel == null ? Fail(BASSError.BASS_ERROR_FILEOPEN) : Add(channel);
        }

        /// <summary>
        /// Bytes fetched so far, or the file's whole size, of a web stream; -1 for other channels.
        /// </summary>
        public static long BASS_StreamGetFilePosition(int handle, BASSStreamFilePosition mode)
        {
            Channel channel = Get(handle);
            if (channel == null)
            {
                return -1;
            }
            return mode == BASSStreamFilePosition.BASS_FILEPOS_DOWNLOAD ? channel.Downloaded : channel.Total;
        }

        /// <summary>
        /// Starts or resumes the clock of a channel; restart plays it from the start.
        /// </summary>
        public static bool BASS_ChannelPlay(int handle, bool restart)
        {
            Channel channel = Get(handle);
            return channel != null && channel.Play(restart);
        }

        public static bool BASS_ChannelPause(int handle)
        {
            Channel channel = Get(handle);
            return channel != null && channel.Pause(true);
        }

        public static bool BASS_ChannelStop(int handle)
        {
            Channel channel = Get(handle);
            return channel != null && channel.Pause(false);
        }

        /// <summary>
        /// Position in bytes of samples, as the length.
        /// </summary>
        public static long BASS_ChannelGetPosition(int handle)
        {
            Channel channel = Get(handle);
            return channel == null ? -1 : channel.Seconds2Bytes(channel.Position);
        }

        public static bool BASS_ChannelSetPosition(int handle, double seconds)
        {
            Channel channel = Get(handle);
            if (channel == null)
            {
                return false;
            }
            channel.Position = seconds;
            return true;
        }

        public static double BASS_ChannelBytes2Seconds(int handle, long position)
        {
            Channel channel = Get(handle);
            return channel == null ? -1 : (double)position / channel.Seconds2Bytes(1);
        }

        /// <summary>
        /// Kept on the channel; nothing is heard here.
        /// </summary>
        public static bool BASS_ChannelSetAttribute(int handle, BASSAttribute attribute, float value)
        {
            Channel channel = Get(handle);
            if (channel == null)
            {
                return false;
            }
            channel.Volume = value;
            return true;
        }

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
            return channel == null ? BASSActive.BASS_ACTIVE_STOPPED : channel.Active;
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
    /// A channel over a file. A decoding one: ffmpeg decodes it to raw samples (32-bit float or
    /// 16-bit) at the file's own rate and channel count, and each block read is also handed to the
    /// encoders that listen. A playing one: no device takes its samples, so its position runs with
    /// the clock while it plays, up to its length.
    /// </summary>
    internal class Channel : IDisposable
    {
        private const int FetchBlock = 65536;

        private readonly string _file;
        private readonly bool _fetched;
        private Process _decoder;
        private readonly Stopwatch _clock = new Stopwatch();
        private double _start;
        private bool _paused;
        private bool _disposed;

        public readonly bool Float;
        public readonly bool Decode;
        public readonly int SampleRate;
        public readonly int Channels;
        public readonly long Length;
        public readonly double Duration;
        public bool Ended { get; private set; }
        public event Action<byte[], int> Decoded;

        /// <summary>
        /// Bytes of a web stream fetched so far and its whole size; -1 for a local file.
        /// </summary>
        public long Downloaded = -1;
        public long Total = -1;
        public float Volume = 1;

        private Channel(string file, BASSFlag flags, Ffmpeg.Info info, bool fetched)
        {
            _file = file;
            _fetched = fetched;
            Float = (flags & BASSFlag.BASS_SAMPLE_FLOAT) != 0;
            Decode = (flags & BASSFlag.BASS_STREAM_DECODE) != 0;
            SampleRate = info.SampleRate;
            Channels = info.Channels;
            Duration = info.Duration;
            Length = Seconds2Bytes(info.Duration);
        }

        public int FrameSize
        {
            get { return Channels * (Float ? 4 : 2); }
        }

        public long Seconds2Bytes(double seconds)
        {
            return (long)(seconds * SampleRate) * FrameSize;
        }

        /// <summary>
        /// Null when the file cannot be opened or holds no audio.
        /// </summary>
        public static Channel Open(string file, BASSFlag flags)
        {
            Ffmpeg.Info info = Ffmpeg.Probe(file);
            return info == null || info.Channels == 0 ? null : new Channel(file, flags, info, false);
        }

        /// <summary>
        /// Fetches the url into a temporary file block by block until ffprobe can read what has
        /// come (an MP3 at once, an MP4 whose index is at its end only when whole), then fetches
        /// the rest on a thread of its own. Null when it cannot be fetched or holds no audio.
        /// </summary>
        public static Channel Fetch(string url, BASSFlag flags, int timeout)
        {
            string file = Path.GetTempFileName();
            WebResponse response = null;
            Stream target = null;
            try
            {
                WebRequest request = WebRequest.Create(url);
                if (timeout > 0)
                {
                    request.Timeout = timeout;
                }
                response = request.GetResponse();
                Stream source = response.GetResponseStream();
                target = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                var buffer = new byte[FetchBlock];
                long fetched = 0;
                Ffmpeg.Info info = null;
                int read;
                while (info == null && (read = ReadBlock(source, buffer)) > 0)
                {
                    target.Write(buffer, 0, read);
                    target.Flush();
                    fetched += read;
                    info = Ffmpeg.Probe(file);
                }
                if (info == null || info.Channels == 0)
                {
                    throw new IOException("No audio in " + url);
                }
                var channel = new Channel(file, flags, info, true) { Downloaded = fetched, Total = response.ContentLength };
                var rest = new Thread(() => channel.FetchRest(response, source, target, buffer)) { IsBackground = true };
                rest.Start();
                return channel;
            }
            catch (Exception)
            {
                // BASS answers 0 for any address it cannot read, never an exception.
                target?.Dispose();
                response?.Close();
                File.Delete(file);
                return null;
            }
        }

        private void FetchRest(WebResponse response, Stream source, Stream target, byte[] buffer)
        {
            try
            {
                int read;
                while (!_disposed && (read = ReadBlock(source, buffer)) > 0)
                {
                    target.Write(buffer, 0, read);
                    target.Flush();
                    Downloaded += read;
                }
                if (Total < 0)
                {
                    Total = Downloaded;
                }
            }
            catch (Exception)
            {
                // The stream keeps what came, as BASS does when a download breaks off.
            }
            finally
            {
                target.Dispose();
                response.Close();
            }
        }

        private static int ReadBlock(Stream source, byte[] buffer)
        {
            int total = 0;
            int read;
            while (total < buffer.Length && (read = source.Read(buffer, total, buffer.Length - total)) > 0)
            {
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Seconds played; set while playing, the clock goes on from there.
        /// </summary>
        public double Position
        {
            get
            {
                lock (_clock)
                {
                    return Math.Min(_start + _clock.Elapsed.TotalSeconds, Duration);
                }
            }
            set
            {
                lock (_clock)
                {
                    _start = Math.Max(0, Math.Min(value, Duration));
                    if (_clock.IsRunning)
                    {
                        _clock.Restart();
                    }
                }
            }
        }

        public BASSActive Active
        {
            get
            {
                if (Decode)
                {
                    return Ended ? BASSActive.BASS_ACTIVE_STOPPED : BASSActive.BASS_ACTIVE_PLAYING;
                }
                lock (_clock)
                {
                    if (_paused)
                    {
                        return BASSActive.BASS_ACTIVE_PAUSED;
                    }
                    return _clock.IsRunning && Position < Duration ? BASSActive.BASS_ACTIVE_PLAYING : BASSActive.BASS_ACTIVE_STOPPED;
                }
            }
        }

        public bool Play(bool restart)
        {
            lock (_clock)
            {
                _start = restart ? 0 : Position;
                _paused = false;
                _clock.Restart();
                return true;
            }
        }

        /// <summary>
        /// Stops the clock where it is: paused, or stopped.
        /// </summary>
        public bool Pause(bool paused)
        {
            lock (_clock)
            {
                _start = Position;
                _clock.Reset();
                _paused = paused;
                return true;
            }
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
            _disposed = true;
            if (_decoder != null)
            {
                if (!_decoder.HasExited)
                {
                    _decoder.Kill();
                }
                _decoder.Dispose();
            }
            if (_fetched)
            {
                File.Delete(_file);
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
