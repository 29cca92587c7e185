/*
 * Builds target paths for album folders and track files from the user's save settings and the
 * album or track metadata. When saving automatically, paths are combined from SaveToFolder or a
 * given album folder. Otherwise a Windows Forms dialog asks the user, and a cancelled dialog
 * yields null. Names come from the models, with placeholder text for missing parts, and pass
 * through ValidateFileName. Passing an album path as albumFolderPath to GetTrackDownloadPath puts
 * the track inside that folder and skips the per-track dialog.
 */
namespace taltarex.Downloader.UI.Tools
{
    using System.IO;
    using System.Text;
    using taltarex.Downloader.UI;
    using taltarex.Downloader.UI.Contexts;
    using taltarex.Downloader.UI.Models;
    using taltarex.Downloader.UI.Settings;
    using taltarex.Tools;


    public class DownloadPathProvider
    {
        /// <summary>
        /// Appended to every track name. With its dot removed it becomes the save dialog's
        /// DefaultExt, "mp3".
        /// </summary>
        private const string FileExtension = ".mp3";
        /// <summary>
        /// Placed between the artist and the rest of an album folder name.
        /// </summary>
        private const string Separator = " - ";


        /// <summary>
        /// Returns a folder path for the album without creating it. Returns null when the dialog is
        /// cancelled, and returns an empty or null SaveToFolder as it is.
        /// </summary>
        public static string GetAlbumDownloadPath(IApplicationContext context, Album albumModel)
        {
            string saveFolder = null;

            UserSettings userSettings = context.GlobalContext.UserSettings;

            if (userSettings.IsSaveToFolderAutomatically)
            {
                saveFolder = userSettings.SaveToFolder;
            }
            else
            {
                // The folder browser starts at SaveToFolder and shows a translated caption.
                var fbd = new System.Windows.Forms.FolderBrowserDialog
                              {
                                  SelectedPath = userSettings.SaveToFolder,
                                  ShowNewFolderButton = true,
                                  Description = (string)context.GlobalContext.TranslationManager.Translate("wndSavePathCaption")
                              };

                // Any result other than OK leaves saveFolder null.
                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    saveFolder = fbd.SelectedPath;
                }
            }

            // Callers must check for null or empty before using the result.
            if (string.IsNullOrEmpty(saveFolder)) return saveFolder;

            string defaultFileName = GetAlbumDefaultName(albumModel);
            // For example, "C:\Music" with artist "A", year 2001 and album "B" gives "C:\Music\A -
            // 2001 B".
            string filePath = Path.Combine(saveFolder, defaultFileName);

            return filePath;
        }

        /// <summary>
        /// Handles three cases: automatic save, which combines a folder and a name; manual save
        /// without an album folder, which returns the path chosen in the dialog or null; and manual
        /// save with an album folder, which combines without a dialog. Any album folder given is
        /// created when missing.
        /// </summary>
        public static string GetTrackDownloadPath(IApplicationContext context, Track trackModel, string albumFolderPath = null)
        {
            UserSettings userSettings = context.GlobalContext.UserSettings;

            string saveToFolder = string.Empty;
            string defaultFileName = GetTrackDefaultName(trackModel);
            
            if (userSettings.IsSaveToFolderAutomatically)
            {
                // A given album folder takes priority over SaveToFolder.
                if (string.IsNullOrEmpty(albumFolderPath))
                {
                    saveToFolder = userSettings.SaveToFolder;
                }
                else
                {
                    saveToFolder = albumFolderPath;
                }

                // Creating the folder here lets the caller write the file without checking for it.
                if (albumFolderPath != null && !Directory.Exists(albumFolderPath))
                {
                    Directory.CreateDirectory(albumFolderPath);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(albumFolderPath))
                {
                    // Opens at SaveToFolder with the generated name filled in. The user may change
                    // both folder and name.
                    var newSaveFileDialog = new System.Windows.Forms.SaveFileDialog
                                                   {
                                                       Title = (string)context.GlobalContext.TranslationManager.Translate("wndSavePathCaption"),
                                                       InitialDirectory = userSettings.SaveToFolder,
                                                       AddExtension = true,
                                                       AutoUpgradeEnabled = true,
                                                       CheckFileExists = false,
                                                       CheckPathExists = true,
                                                       CreatePrompt = false,
                                                       DefaultExt = FileExtension.Remove(0, 1),
                                                       ValidateNames = true,
                                                       Filter = "MP3 files (*.mp3)|*.mp3|All files (*.*)|*.*",
                                                       FileName = defaultFileName
                                                   };

                    if (newSaveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        string filePath = newSaveFileDialog.FileName;
                        // The chosen full path is returned as it is, without adding the default
                        // name.
                        return filePath;
                    }
                    // Null signals a cancelled save.
                    return null;
                }

                // Manual mode with an album folder: the folder was already chosen for the album,
                // so no dialog appears.
                if (albumFolderPath != null && !Directory.Exists(albumFolderPath))
                {
                    Directory.CreateDirectory(albumFolderPath);
                }
                
                saveToFolder = albumFolderPath;
            }

            // For example, album folder "C:\Music\A - B" and track "Song" give "C:\Music\A -
            // B\Song.mp3".
            string filepath = Path.Combine(saveToFolder, defaultFileName);
            return filepath;
        }

        /// <summary>
        /// Uses only the track name plus ".mp3". For example, "Song" gives "Song.mp3", and an empty
        /// name gives "Unknown Track.mp3". trackModel must not be null because its Album is read.
        /// </summary>
        public static string GetTrackDefaultName(Track trackModel)
        {
            string artistName;
            string albumName; 
            string trackName;
            ValidateNames(out artistName, out albumName, out trackName, trackModel);

            var defaultName = new StringBuilder();
            defaultName.Append(trackName)
                       .Append(FileExtension);

            return defaultName.ToString().ValidateFileName();
        }

        /// <summary>
        /// Builds "Artist - Year Album", or "Artist - Album" without a year. For example, a null
        /// album model gives "Various Artists - Unknown Album".
        /// </summary>
        public static string GetAlbumDefaultName(Album albumModel)
        {
            string artistName;
            string albumName;
            ValidateNames(out artistName, out albumName, albumModel);

            var sbDefaultName = new StringBuilder();
            // The null check guards a null albumModel; ValidateNames has already supplied
            // placeholder names for that case.
            if (albumModel != null && albumModel.Year.HasValue)
            {
                sbDefaultName.Append(artistName).Append(Separator).Append(albumModel.Year).Append(" ").Append(albumName);
            }
            else
            {
                sbDefaultName.Append(artistName).Append(Separator).Append(albumName);
            }

            return sbDefaultName.ToString().ValidateFileName();
        }

        /// <summary>
        /// Replaces a missing album model, or an empty artist or album name, with placeholder text
        /// so that album folder names are never empty.
        /// </summary>
        private static void ValidateNames(out string artistName, out string albumName, Album albumModel)
        {
            string unknownAlbum = "Unknown Album";
            string variosArtists = "Various Artists";

            if (albumModel != null)
            {
                artistName = string.IsNullOrEmpty(albumModel.ArtistName) ? variosArtists : albumModel.ArtistName;
                albumName = string.IsNullOrEmpty(albumModel.Name) ? unknownAlbum : albumModel.Name;
            }
            else
            {
                artistName = variosArtists;
                albumName = unknownAlbum;
            }
        }

        /// <summary>
        /// Same placeholders as the album version, taken from the track's Album. An empty track
        /// name becomes "Unknown Track".
        /// </summary>
        private static void ValidateNames(out string artistName, out string albumName, out string trackName, Track trackModel)
        {
            string unknownAlbum = "Unknown Album";
            string variosArtists = "Various Artists";
            string unknownTrack = "Unknown Track";

            if (trackModel.Album != null)
            {
                artistName = string.IsNullOrEmpty(trackModel.Album.ArtistName) ? variosArtists : trackModel.Album.ArtistName;
                albumName = string.IsNullOrEmpty(trackModel.Album.Name) ? unknownAlbum : trackModel.Album.Name;
            }
            else
            {
                artistName = variosArtists;
                albumName = unknownAlbum;
            }

            trackName = string.IsNullOrEmpty(trackModel.Name) ? unknownTrack : trackModel.Name;
        }
    }
}
