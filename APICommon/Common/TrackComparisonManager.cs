using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace APICommon.Common
{
    /// <summary>
    /// Decides when two store listings are the same track, and the forms of title and artist kept
    /// in the track history.
    /// </summary>
    public static class TrackComparisonManager
    {
        // "A & B", "A, B", "A and B", "A feat. B", "A ft B", "A featuring B", "A vs. B"
        private static readonly Regex ArtistSeparators = new Regex(@"\s*(?:,|&|\band\b|\bfeat\.?|\bft\.?|\bfeaturing\b|\bvs\.?)\s*", RegexOptions.IgnoreCase);
        private static readonly Regex OriginalMixSuffix = new Regex(@"\s*\((?:original(?: mix)?)\)", RegexOptions.IgnoreCase);
        private static readonly Regex BracketedParts = new Regex(@"\s*[\(\[][^\)\]]*[\)\]]");
        private static readonly Regex Whitespace = new Regex(@"\s+");

        /// <summary>
        /// Trims and collapses the spacing of a freshly scraped track's text fields.
        /// </summary>
        public static DLL_Track TransformRawTrackToStandardFormat(DLL_Track rawTrack)
        {
            rawTrack.Title = Tidy(rawTrack.Title);
            rawTrack.Artist = Tidy(rawTrack.Artist);
            rawTrack.Remixer = Tidy(rawTrack.Remixer);
            rawTrack.PublishingLabel = Tidy(rawTrack.PublishingLabel);
            rawTrack.FromReleaseTitle = Tidy(rawTrack.FromReleaseTitle);
            var genres = new List<string>();
            foreach (var genre in rawTrack.Genres)
            {
                var tidyGenre = Tidy(genre);
                if (!string.IsNullOrEmpty(tidyGenre) && !genres.Contains(tidyGenre))
                {
                    genres.Add(tidyGenre);
                }
            }
            rawTrack.Genres = genres;
            return rawTrack;
        }

        /// <summary>
        /// One key per track: title and artists lower-cased, "(Original Mix)" dropped and only
        /// letters and digits kept; the artists in order, so their order and separators don't matter.
        /// </summary>
        public static string BuildComparisonTrackKey(DLL_Track track)
        {
            var artists = Array.ConvertAll(GetListOfArtistsFromString(track.Artist), Simplify);
            Array.Sort(artists, StringComparer.Ordinal);
            return Simplify(OriginalMixSuffix.Replace(track.Title ?? "", "")) + "|" + string.Join(",", artists);
        }

        /// <summary>
        /// Same title, and the same artist; with looseArtistMatch, any artist in common is enough
        /// (stores list the artists of one track differently).
        /// </summary>
        public static bool CompareStandardTrackWithPlaylistTrack(DLL_Track standardTrack, DLL_Track playlistTrack, bool looseArtistMatch)
        {
            if (standardTrack == null || playlistTrack == null)
            {
                return false;
            }
            return Simplify(OriginalMixSuffix.Replace(standardTrack.Title ?? "", "")) == Simplify(OriginalMixSuffix.Replace(playlistTrack.Title ?? "", ""))
                   && CompareArtists(standardTrack.Artist, playlistTrack.Artist, looseArtistMatch);
        }

        public static bool CompareArtists(string artistOne, string artistTwo, bool looseArtistMatch)
        {
            if (!looseArtistMatch)
            {
                return Simplify(artistOne) == Simplify(artistTwo);
            }
            var artistsOne = GetListOfArtistsFromString(artistOne);
            foreach (var artist in GetListOfArtistsFromString(artistTwo))
            {
                if (Array.Exists(artistsOne, a => Simplify(a) == Simplify(artist)))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool TrackInList(List<DLL_Track> list, DLL_Track track)
        {
            return list.Exists(listTrack => CompareStandardTrackWithPlaylistTrack(listTrack, track, false));
        }

        public static string TransformStandardTitleToHistoryFormat(string title)
        {
            return Tidy(OriginalMixSuffix.Replace(title ?? "", "")).ToLowerInvariant();
        }

        public static string[] TransformStandardArtistToHistoryFormat(string artist)
        {
            var artists = GetListOfArtistsFromString(artist);
            for (var i = 0; i < artists.Length; i++)
            {
                artists[i] = artists[i].ToLowerInvariant();
            }
            return artists;
        }

        public static string[] GetListOfArtistsFromString(string artist)
        {
            var artists = new List<string>();
            foreach (var name in ArtistSeparators.Split(artist ?? ""))
            {
                var tidyName = Tidy(name);
                if (!string.IsNullOrEmpty(tidyName))
                {
                    artists.Add(tidyName);
                }
            }
            return artists.ToArray();
        }

        /// <summary>
        /// The title without its bracketed mix names and versions, for a second search when the
        /// full title found nothing; unchanged when there is nothing to take out.
        /// </summary>
        public static string TransformTitleToAlternativeSearchTitle(string title)
        {
            var alternative = Tidy(BracketedParts.Replace(title ?? "", ""));
            return string.IsNullOrEmpty(alternative) ? title : alternative;
        }

        private static string Tidy(string value)
        {
            return value == null ? null : Whitespace.Replace(value, " ").Trim();
        }

        /// <summary>
        /// Lower case, only letters and digits kept; SearchCriteria's loose match uses it too.
        /// </summary>
        internal static string Simplify(string value)
        {
            var simplified = new StringBuilder();
            foreach (var character in (value ?? "").ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(character))
                {
                    simplified.Append(character);
                }
            }
            return simplified.ToString();
        }
    }
}
