/*
 * Converts a track's genre, price and source lists to single delimited strings and back. Each
 * ListToString method escapes every field, joins the fields of an entry with '|' through
 * JoinFields and joins the entries with ','. Each StringToList method splits on ',' through
 * SplitEntries, then on '|' through SplitFields, and unescapes each field. Escape writes null as
 * an empty field, so a null value comes back as "". Raw separators only ever appear between fields
 * and entries, never inside one, which is what lets the plain Split calls work.
 */
using System.Collections.Generic;
using System.Globalization;

namespace APICommon.Common
{
    /// <summary>
    /// Writes the Genres, Prices and Sources columns of the track tables and reads them back.
    /// Entries are separated by ',' and the fields of an entry by '|'; both characters are
    /// escaped inside a field as %PLPSEP% and %PLKVSEP%. A price entry is
    /// Source|Price|Currency|Format|CatNumber, so its first two fields read as a legacy price.
    /// </summary>
    public static class CommonHelper
    {
        private const string EntrySeparator = ",";
        private const string FieldSeparator = "|";

        public static string GenresListToString(List<string> genres)
        {
            var entries = new List<string>();
            // A null list writes "", the same as an empty list. A list holding only one empty or
            // null genre also writes "", so it reads back as an empty list.
            if (genres != null)
            {
                foreach (var genre in genres)
                {
                    entries.Add(Escape(genre));
                }
            }
            return string.Join(EntrySeparator, entries);
        }

        public static List<string> GenresStringToList(string genres)
        {
            var list = new List<string>();
            foreach (var entry in SplitEntries(genres))
            {
                list.Add(Unescape(entry));
            }
            return list;
        }

        public static string PricesListToString(List<DLL_TrackPrice> prices)
        {
            var entries = new List<string>();
            if (prices != null)
            {
                foreach (var price in prices)
                {
                    // The price uses the invariant culture so it is always written with '.',
                    // whatever the locale. The field order must match the indexes
                    // PricesStringToList reads. Example: source "S", 1.5, "EUR", no format and
                    // catalogue number "X,1" give "S|1.5|EUR||X%PLPSEP%1".
                    entries.Add(JoinFields(price.Source, price.Price.ToString(CultureInfo.InvariantCulture), price.Currency, price.Format, price.CatNumber));
                }
            }
            return string.Join(EntrySeparator, entries);
        }

        public static List<DLL_TrackPrice> PricesStringToList(string prices)
        {
            var list = new List<DLL_TrackPrice>();
            foreach (var entry in SplitEntries(prices))
            {
                var fields = SplitFields(entry, 5);
                // fields[1] is the price and fields[2] the currency, which the constructor takes
                // in reverse order. A two-field legacy entry gives null currency, format and
                // catalogue number. An entry with no price field makes double.Parse throw.
                list.Add(new DLL_TrackPrice(fields[0], fields[2], double.Parse(fields[1], CultureInfo.InvariantCulture))
                {
                    Format = fields[3],
                    CatNumber = fields[4]
                });
            }
            return list;
        }

        public static string SourcesListToString(List<DLL_TrackSource> sources)
        {
            var entries = new List<string>();
            if (sources != null)
            {
                foreach (var source in sources)
                {
                    entries.Add(JoinFields(source.Source, source.URL));
                }
            }
            return string.Join(EntrySeparator, entries);
        }

        public static List<DLL_TrackSource> SourcesStringToList(string sources)
        {
            var list = new List<DLL_TrackSource>();
            foreach (var entry in SplitEntries(sources))
            {
                // An entry holding only a source name leaves URL null.
                var fields = SplitFields(entry, 2);
                list.Add(new DLL_TrackSource(fields[0], fields[1]));
            }
            return list;
        }

        private static string[] SplitEntries(string column)
        {
            // Null or "" gives no entries. Any other string gives at least one, so "a" gives one
            // entry.
            return string.IsNullOrEmpty(column) ? new string[0] : column.Split(',');
        }

        private static string JoinFields(params string[] fields)
        {
            var escaped = new string[fields.Length];
            for (var i = 0; i < fields.Length; i++)
            {
                escaped[i] = Escape(fields[i]);
            }
            return string.Join(FieldSeparator, escaped);
        }

        /// <summary>
        /// The entry's fields, unescaped; fields the entry lacks are null.
        /// </summary>
        private static string[] SplitFields(string entry, int count)
        {
            // Parts beyond count are ignored, and missing ones stay null.
            var parts = entry.Split('|');
            var fields = new string[count];
            for (var i = 0; i < count && i < parts.Length; i++)
            {
                fields[i] = Unescape(parts[i]);
            }
            return fields;
        }

        private static string Escape(string field)
        {
            // The escape tokens contain neither separator, so the order of the two replacements
            // does not matter.
            return (field ?? "").Replace(",", "%PLPSEP%").Replace("|", "%PLKVSEP%");
        }

        private static string Unescape(string field)
        {
            // Callers pass only results of Split, which are never null.
            return field.Replace("%PLPSEP%", ",").Replace("%PLKVSEP%", "|");
        }
    }
}
