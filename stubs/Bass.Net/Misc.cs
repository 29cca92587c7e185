// Stand-in for BASS.NET's encoders: the members that the program calls. EncoderLAME hands the
// decoded samples of its channel to Debian's lame; EncodeFile converts a whole file with ffmpeg.
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Un4seen.Bass.Misc
{
    public delegate void EncodeCallback(int handle, int channel, IntPtr buffer, int length, IntPtr user);

    public delegate void EncodeFileCallback(long bytesTotal, long bytesDone);

    public abstract class BaseEncoder : IDisposable
    {
        protected BaseEncoder(int channel)
        {
            ChannelHandle = channel;
        }

        public int ChannelHandle { get; private set; }

        /// <summary>
        /// Null when the samples come from the channel as it is decoded.
        /// </summary>
        public string InputFile { get; set; }

        public string OutputFile { get; set; }

        /// <summary>
        /// ffmpeg's name of the output format, for EncodeFile.
        /// </summary>
        protected abstract string Format { get; }

        /// <summary>
        /// Encodes the encoder's InputFile into its OutputFile at once; true on success.
        /// </summary>
        public static bool EncodeFile(BaseEncoder encoder, EncodeFileCallback callback, bool overwriteOutput, bool deleteInput, bool copyTags)
        {
            string arguments = string.Format("-nostdin -v error {0} -i \"{1}\" -vn {2} -f {3} \"{4}\"",
                overwriteOutput ? "-y" : "-n", encoder.InputFile, copyTags ? string.Empty : "-map_metadata -1", encoder.Format, encoder.OutputFile);
            using (Process process = Process.Start(new ProcessStartInfo("ffmpeg", arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    return false;
                }
            }
            if (deleteInput)
            {
                System.IO.File.Delete(encoder.InputFile);
            }
            return true;
        }

        public virtual bool Start(EncodeCallback callback, IntPtr user, bool paused)
        {
            return false;
        }

        public virtual bool Stop()
        {
            return true;
        }

        public void Dispose()
        {
            Stop();
        }
    }

    public class EncoderWAV : BaseEncoder
    {
        public EncoderWAV(int channel) : base(channel)
        {
        }

        protected override string Format
        {
            get { return "wav"; }
        }
    }

    /// <summary>
    /// Encodes the channel's samples to MP3 with lame as the channel is decoded (InputFile null).
    /// </summary>
    public class EncoderLAME : BaseEncoder
    {
        private Channel _channel;
        private Process _lame;

        public EncoderLAME(int channel) : base(channel)
        {
        }

        public bool LAME_UseCustomOptionsOnly { get; set; }

        public string LAME_CustomOptions { get; set; }

        protected override string Format
        {
            get { return "mp3"; }
        }

        public override bool Start(EncodeCallback callback, IntPtr user, bool paused)
        {
            _channel = Bass.Get(ChannelHandle);
            if (_channel == null)
            {
                return false;
            }
            // Raw 16-bit samples arrive on lame's input. --priority sets the process priority on
            // Windows builds of lame only; Debian's refuses it.
            string options = Regex.Replace(LAME_CustomOptions ?? string.Empty, @"--priority\s+\S+", string.Empty);
            _lame = Ffmpeg.Start("lame", string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "--quiet -r -s {0} --bitwidth 16 --signed --little-endian -m {1} {2} - \"{3}\"",
                _channel.SampleRate / 1000.0, _channel.Channels == 1 ? "m" : "j", options, OutputFile), true);
            _channel.Decoded += OnDecoded;
            return true;
        }

        /// <summary>
        /// Waits until lame has written the whole file; true when it succeeded.
        /// </summary>
        public override bool Stop()
        {
            if (_lame == null)
            {
                return true;
            }
            _channel.Decoded -= OnDecoded;
            _lame.StandardInput.Close();
            _lame.WaitForExit();
            bool result = _lame.ExitCode == 0;
            _lame.Dispose();
            _lame = null;
            return result;
        }

        private void OnDecoded(byte[] data, int length)
        {
            if (!_channel.Float)
            {
                _lame.StandardInput.BaseStream.Write(data, 0, length);
                return;
            }
            var samples = new byte[length / 2];
            for (int i = 0; i < length / 4; i++)
            {
                float value = Math.Max(-1f, Math.Min(1f, BitConverter.ToSingle(data, i * 4)));
                short sample = (short)(value * short.MaxValue);
                samples[i * 2] = (byte)sample;
                samples[i * 2 + 1] = (byte)(sample >> 8);
            }
            _lame.StandardInput.BaseStream.Write(samples, 0, samples.Length);
        }
    }
}
