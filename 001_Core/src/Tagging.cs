using System;
using System.IO;
using System.Reflection;
using System.Text;
using log4net;

namespace Core
{
    /// <summary>
    /// Writes a track's tags into an audio file with TagLib#.
    /// </summary>
    public static class Tagging
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Makes the file writable and gives it an ID3v2 tag when it has no tag yet (a bare WAV or
        /// AIFF file), then writes the values of tags that are set, leaving the others as they
        /// are. Throws when the file can't be read or written.
        /// </summary>
        public static void PrepareAndTagFile(string pathToFile, TrackTAGS tags)
        {
            LogWriter.Debug("Tagging file [" + pathToFile + "]");

            var attributes = File.GetAttributes(pathToFile);
            if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(pathToFile, attributes & ~FileAttributes.ReadOnly);
            }

            using (var file = TagLib.File.Create(pathToFile))
            {
                if (file.TagTypes == TagLib.TagTypes.None)
                {
                    file.GetTag(TagLib.TagTypes.Id3v2, true);
                }

                var tag = file.Tag;

                if (!String.IsNullOrEmpty(tags.Title))
                {
                    tag.Title = tags.Title;
                }
                if (!String.IsNullOrEmpty(tags.Artist))
                {
                    tag.Performers = new[] { tags.Artist };
                }
                if (!String.IsNullOrEmpty(tags.Remixer))
                {
                    tag.RemixedBy = tags.Remixer;
                }
                if (!String.IsNullOrEmpty(tags.Album))
                {
                    tag.Album = tags.Album;
                }
                if (!String.IsNullOrEmpty(tags.PublishingLabel))
                {
                    tag.Publisher = tags.PublishingLabel;
                }
                if (tags.Genres != null && tags.Genres.Count > 0)
                {
                    tag.Genres = tags.Genres.ToArray();
                }
                if (tags.ReleaseDate > DateTime.MinValue)
                {
                    tag.Year = (uint)tags.ReleaseDate.Year;
                }
                if (tags.Bpm > 0)
                {
                    tag.BeatsPerMinute = (uint)tags.Bpm;
                }
                if (!String.IsNullOrEmpty(tags.CoverArtPath) && File.Exists(tags.CoverArtPath))
                {
                    tag.Pictures = new TagLib.IPicture[] { new TagLib.Picture(tags.CoverArtPath) { Type = TagLib.PictureType.FrontCover } };
                }

                file.Save();
            }

            // TagLib# appends the tag chunk of a RIFF (WAV) or FORM (AIFF) file without updating the
            // size in its header, and readers stop at that size: it is the file's length less 8,
            // little-endian in RIFF and big-endian in FORM.
            using (var stream = new FileStream(pathToFile, FileMode.Open, FileAccess.ReadWrite))
            {
                var header = new byte[4];
                var id = stream.Read(header, 0, 4) == 4 ? Encoding.ASCII.GetString(header) : "";
                if (id == "RIFF" || id == "FORM")
                {
                    var size = BitConverter.GetBytes((uint)(stream.Length - 8));
                    if (id == "FORM")
                    {
                        Array.Reverse(size);
                    }
                    stream.Write(size, 0, 4);
                }
            }

            LogWriter.Debug("Tagged file [" + pathToFile + "]");
        }
    }
}
