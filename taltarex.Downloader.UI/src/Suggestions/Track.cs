namespace taltarex.Interface
{
    public class Track : Common
    {
        public Artist RelatedArtist { get; set; }

        public string TrackName { get; set; }

        /// <summary>
        /// "Artist - Track", the form the search box takes.
        /// </summary>
        public override string ToString()
        {
            return RelatedArtist + " - " + TrackName;
        }
    }
}
