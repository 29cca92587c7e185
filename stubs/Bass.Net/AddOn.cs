// Stand-in for BASS.NET's add-ons (AAC decoding, tags): the members that the program calls,
// handing on to Debian's ffmpeg.
namespace Un4seen.Bass.AddOn.Aac
{
    public static class BassAac
    {
        /// <summary>
        /// AAC and MP4 are read by ffmpeg here, so the add-on has nothing to load.
        /// </summary>
        public static bool LoadMe()
        {
            return true;
        }

        /// <summary>
        /// Opens an AAC or MP4 file as a channel; the whole file is decoded (callers pass 0, 0 for
        /// offset and length). 0 when it cannot be opened.
        /// </summary>
        public static int BASS_AAC_StreamCreateFile(string file, long offset, long length, BASSFlag flags)
        {
            Channel channel = Channel.Open(file, flags);
            return channel == null ? Bass.Fail(BASSError.BASS_ERROR_FILEOPEN) : Bass.Add(channel);
        }
    }
}

namespace Un4seen.Bass.AddOn.Tags
{
    public class TAG_INFO
    {
        /// <summary>
        /// Seconds.
        /// </summary>
        public double duration;
    }

    public static class BassTags
    {
        /// <summary>
        /// Null when the file cannot be read.
        /// </summary>
        public static TAG_INFO BASS_TAG_GetFromFile(string file)
        {
            Ffmpeg.Info info = Ffmpeg.Probe(file);
            return info == null ? null : new TAG_INFO { duration = info.Duration };
        }
    }
}
