namespace taltarex.Interface
{
    public class Artist : Common
    {
        public Artist(string artistName)
        {
            ArtistName = artistName;
        }

        public string ArtistName { get; set; }

        /// <summary>
        /// Album.ToString relies on this returning just the name.
        /// </summary>
        public override string ToString()
        {
            return ArtistName;
        }
    }
}
