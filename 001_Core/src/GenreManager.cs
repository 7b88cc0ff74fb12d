using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// To use genre manager, you need one of these as a config singleton. You only need to
    /// add key values where the data can't be auto-normalised simply, ada normalisation on
    /// the whole string  will take care of stuff like genres with the same name and different
    /// case, or with surrounding spaces, these seldom need to be added to the config hash
    /// </summary>
    internal static class GenreManager
    {
        private static Dictionary<string, List<string>> _genreMappings;
        private static readonly object MappingsLock = new object();

        public static Dictionary<string, List<string>> GenreMappings
        {
            get
            {
                lock (MappingsLock)
                {
                    if (_genreMappings == null)
                    {
                        // Built lazily on first access; the lock makes concurrent first calls
                        // wait until the table is full.
                        SetMappings();
                    }
                }
                return _genreMappings;
            }
        }

        private static void SetMappings()
        {
            _genreMappings = new Dictionary<string,List<string>>();
            _genreMappings.Add("Ambient", new List<string>(new[] {"Ambient/Drone"}));
            _genreMappings.Add("Breakbeat", new List<string>(new[] {"Beats", "Breaks"}));
            // Each key is the normalised genre, and its list holds the raw variants that map to
            // it.
            _genreMappings.Add("Broken Beat/Nu Jazz/Nu Soul", new List<string>(new[] { "Broken Beat / Nu-Jazz", "Broken Beat/Nu-Jazz", "Broken Beat/Nu Jazz" }));
            _genreMappings.Add("Chill Out / Lounge", new List<string>(new[] { "Chill Out", "Lounge", "Lounge / Chill Out", "Downtempo", "Downtempo: vocal/lounge/dub" }));
            _genreMappings.Add("Classics", new List<string>(new[] { "Classic House" }));
            _genreMappings.Add("DJ Tools/Acappellas", new List<string>(new[] { "DJ Tools and Acapellas", "DJ Tools" }));
            _genreMappings.Add("Drum and Bass", new List<string>(new[] { "Drum & Bass", "Drum And Bass", "Drum+Bass", "Drum & bass" }));
            _genreMappings.Add("Dubstep", new List<string>(new[] { "Dubstep/Breaks" }));
            _genreMappings.Add("Electro House", new List<string>(new[] { "Electro", "Electro house/Electroclash" }));
            _genreMappings.Add("Electronica", new List<string>(new[] { "Electronic", "Experimental/Electronic" }));
            _genreMappings.Add("Hardcore / Hard Techno", new List<string>(new[] { "Hard Techno", "Hardcore", "UK Hardcore/Nu Rave" }));
            _genreMappings.Add("Hardstyle/Jumpstyle", new List<string>(new[] { "Hardstyle" }));
            _genreMappings.Add("Hip Hop/R&B", new List<string>(new[] { "HipHop", "Hip-Hop", "R&B / Hip Hop", "Hip-Hop/Rap" }));
            _genreMappings.Add("Indie Dance / Nu Disco", new List<string>(new[] { "Indie Dance/Nu Disco", "IndieDance/Alternative", "Nu Disco / Indie Dance", "Nu Disco / Soul" }));
            _genreMappings.Add("Minimal", new List<string>(new []{"Minimal/Tech House"}));
            _genreMappings.Add("Pop", new List<string>(new[] { "Pop / Rock", "Euro Dance/Pop Dance", "Pop Trance" }));
            _genreMappings.Add("Psychedelic Trance/Goa Trance", new List<string>(new[] { "Psy Trance", "Psy-Trance", "Psy/Goa Trance" }));
            _genreMappings.Add("Reggae / Dub", new List<string>(new[] { "Reggae Classic/Oldies/Ska", "Reggae/ Dub", "Roots Reggae/Lovers Rock/One Drop", "Reggae" }));
            _genreMappings.Add("Sounds, Samples & Loops", new List<string>(new[] {"Sample Packs"}));
            _genreMappings.Add("Soul / Funk / Disco", new List<string>(new[] {"Soul+Funk"}));
            _genreMappings.Add("Tech House", new List<string>(new[] {"TechHouse"}));
            _genreMappings.Add("UK Funky/ Garage", new List<string>(new[] {"UK Funky/UK Garage/2 Step Garage"}));
        }

        /// <summary>
        /// Matching is exact and case-sensitive; unmatched names, including ones that are already
        /// normalised, are returned unchanged. A null rawKey throws.
        /// </summary>
        public static string GetNormalisedGenreKey(string rawKey)
        {
            foreach (var normKey in GenreMappings.Keys)
            {
                var genreValues = GenreMappings[normKey];
                foreach (var genreValue in genreValues)
                {
                    if (rawKey.Equals(genreValue)) return normKey;
                }
            }
            return rawKey;
        }

        /// <summary>
        /// Returns a list of exact strings that normalise to entries in this provided genre list,
        /// this is useful if you have multi-valued datasource search setting, and you need to be
        /// able to find tracks in the datasource whose genre's may not be normalised correctly
        /// and you do not wish to explicitly configure the datasource genre search with hard 
        /// coded settings.
        /// Include the original list in the answer
        /// </summary>
        /// <param name="normalisedGenreKeys"></param>
        /// <returns></returns>
        public static List<string> GetDenormalisedGenreList(List<string> normalisedGenreKeys)
        {
            var answerList = new List<string>();
            foreach (var normKey in normalisedGenreKeys)
            {
                if (GenreMappings.ContainsKey(normKey))
                {
                    answerList.AddRange(GenreMappings[normKey]);
                }
                // The normalised key itself is always included after its variants; duplicates in
                // the input are not removed.
                answerList.Add(normKey);
            }
            return answerList;
        }
    }
}
