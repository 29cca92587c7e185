// Stand-in for the Id3 tag library, which no package serves: the members that the program calls,
// reading and writing the tags through TagLibSharp.
using System;
using System.Collections.Generic;
using System.Linq;
using Id3.Frames;
using TagLib;

namespace Id3
{
    /// <summary>
    /// Text is written as UTF-16, the only encoding the program asks for.
    /// </summary>
    public enum Id3TextEncoding
    {
        Unicode
    }

    public enum Mp3Permissions
    {
        Write
    }

    public enum WriteConflictAction
    {
        Replace
    }

    public class Id3Tag
    {
        public Id3Tag()
        {
            Artists = new ArtistsFrame();
            Album = new TextFrame();
            Year = new YearFrame();
            Title = new TextFrame();
        }

        public ArtistsFrame Artists { get; private set; }

        public TextFrame Album { get; private set; }

        public YearFrame Year { get; private set; }

        public TextFrame Title { get; private set; }
    }

    public class Mp3File : IDisposable
    {
        private readonly File _file;

        public Mp3File(string path, Mp3Permissions permissions)
        {
            _file = File.Create(path);
        }

        public void DeleteAllTags()
        {
            _file.RemoveTags(TagTypes.AllTags);
            _file.Save();
        }

        /// <summary>
        /// Version 1.0 and 1.1 are both ID3v1.
        /// </summary>
        public void DeleteTag(int majorVersion, int minorVersion)
        {
            _file.RemoveTags(majorVersion == 1 ? TagTypes.Id3v1 : TagTypes.Id3v2);
            _file.Save();
        }

        /// <summary>
        /// Writes an ID3v2 tag of the given minor version (2.3 or 2.4), replacing the one there.
        /// </summary>
        public void WriteTag(Id3Tag tag, int majorVersion, int minorVersion, WriteConflictAction conflictAction)
        {
            TagLib.Id3v2.Tag.DefaultVersion = (byte)minorVersion;
            TagLib.Id3v2.Tag.ForceDefaultVersion = true;
            TagLib.Id3v2.Tag.DefaultEncoding = StringType.UTF16;
            TagLib.Id3v2.Tag.ForceDefaultEncoding = true;

            var id3v2 = (TagLib.Id3v2.Tag)_file.GetTag(TagTypes.Id3v2, true);
            id3v2.Performers = tag.Artists.Value.ToArray();
            id3v2.Album = tag.Album.Value;
            id3v2.Year = (uint)(tag.Year.Value ?? 0);
            id3v2.Title = tag.Title.Value;
            _file.Save();
        }

        public void Dispose()
        {
            _file.Dispose();
        }
    }
}

namespace Id3.Frames
{
    public class TextFrame
    {
        public string Value { get; set; }

        public Id3TextEncoding EncodingType { get; set; }
    }

    public class ArtistsFrame
    {
        public ArtistsFrame()
        {
            Value = new List<string>();
        }

        public IList<string> Value { get; private set; }

        public Id3TextEncoding EncodingType { get; set; }
    }

    public class YearFrame
    {
        public int? Value { get; set; }
    }
}
