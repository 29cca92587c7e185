namespace taltarex.Interface
{
    public class Album : Common
    {
        public Artist RelatedArtist { get; set; }

        public string AlbumName { get; set; }

        /// <summary>
        /// A null RelatedArtist concatenates as empty, so the text then starts with " - ".
        /// </summary>
        public override string ToString()
        {
            return RelatedArtist + " - " + AlbumName;
        }
    }
}
