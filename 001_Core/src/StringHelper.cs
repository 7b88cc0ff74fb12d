/*
 * Static helpers for strings used across the program: log snippets, file names and paths, URLs and
 * query strings, date and price parsing, HTML entity decoding, track identity and matching, and
 * cookie parsing. Most methods are static and keep no state. The exception is the token list: an
 * instance gathers Token pairs through AddToken, TokeniseString swaps each value for its name,
 * DetokeniseString reverses that, and ClearTokens empties the list. Both date converters try
 * ConvertSpecialDateFormats first and use DateTime.MinValue to mean "not recognised". The two
 * path-safe name builders share one allowed character set and one way of shortening long strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using APICommon.Common;
using log4net;

namespace Core
{
    public class StringHelper
    {

        /// <summary>
        /// Reports the label, the full length and at most the first 50 characters. A 120-character
        /// string gives "Length[120] SnippetOf50[...]" and a 10-character string gives SnippetOf10.
        /// largeString must not be null.
        /// </summary>
        public static string LargeStringDebugSnippet(string label, string largeString)
        {
            var stringSnippetLength = largeString.Length;
            if (stringSnippetLength > 50) { stringSnippetLength = 50; }
            return string.Format("{0} Length[{1}] SnippetOf{2}[{3}]", label, largeString.Length, stringSnippetLength, largeString.Substring(0, stringSnippetLength));
        }

        /// <summary>
        /// Puts the current local time, to the second, after the whole name including its
        /// extension, so "log.txt" becomes "log.txt." followed by 14 digits. Two calls in the same
        /// second give the same name.
        /// </summary>
        public static string AppendTimeStampToFileName (string fileName)
        {
            return fileName + "." + DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// Artist, title and label are joined with no separator before escaping, so spaces become
        /// underscores and other disallowed characters become UTF-8 byte numbers.
        /// </summary>
        public static string MakeCoverArtFilename (DLL_Track track)
        {
            return MakeStringPathSafe(track.Artist + track.Title + track.PublishingLabel);
        }  

        /// <summary>
        /// Gives "track", "stem" or "track and stem", and an empty string when neither flag is set.
        /// </summary>
        public static string BuildTrackFormatFlagString(DLL_Track track)
        {
            var formatFlags = new List<string>();
            if (track.AvailableAsTrack) {formatFlags.Add("track");}
            if (track.AvailableAsStem) { formatFlags.Add("stem"); }
            return string.Join(" and ", formatFlags);
        }   
        
        /// <summary>
        /// Only "from-start" is handled. Any other how value logs an error and returns the input
        /// unchanged.
        /// </summary>
        public static string ExtractNumbersFromString(string value, string how)
        {
            if (how == "from-start")
            {
                // Matches leading digits only: "123abc" gives "123", while "abc123" has none, so
                // the whole input is returned.
                var match = Regex.Match(value, @"^\d+");
                if (string.IsNullOrEmpty(match.Value)) return value;
                return match.Value;
            }

            LogWriter.Error("Unknown ExtractNumbersFromString how[" + how + "]");
            return value;
        }

        public static string ApplyRegexToString(string value, string regex, string replacement)
        {           
            // The replacement is passed straight to Regex.Replace, so it may use group references
            // such as $1.
            return Regex.Replace(value, regex, replacement);
        }  

        public static string ExtractFromStringUsingRegex(string value, string regex)
        {            
            // When the pattern has a capture group, group 1 is returned even after a failed match,
            // where it is the empty string. Only patterns without groups can return null. For
            // example "id=(\d+)" on "id=42" gives "42".
            var match = Regex.Match(value, regex);
            if (match.Groups.Count > 1) return match.Groups[1].Value;
            if (!match.Success) return null;
            return match.Value;
        }  

        /// <summary>
        /// Adds "?" when the URL has no query and "&amp;" when it already has one. It adds nothing
        /// when the URL ends in "?" or the parameters start with "?". ("a?x=1","y=2") gives
        /// "a?x=1&amp;y=2" and ("a","y=2") gives "a?y=2". Null or empty parameters, or a null URL,
        /// return url as it is.
        /// </summary>
        public static string AddQueryParametersToUrl(string url, string queryParameters)
        {
            var returnUrl = url;
            if (!String.IsNullOrEmpty(queryParameters) && url != null)
            {
                if (!returnUrl.EndsWith("?") && !queryParameters.StartsWith("?")) { returnUrl += returnUrl.Contains("?") ? "&" : "?"; }
                returnUrl += queryParameters;
            }
            return returnUrl;
        }  
        
        public static string RandomString(int size) 
        { 
            var builder = new StringBuilder(); 
            for (var i = 0; i < size; i++) 
            { 
                // 65 plus floor(26*r), with r in [0,1), always falls in 65..90, so every character
                // is an upper-case letter A to Z. A size of zero or less gives an empty string.
                var ch = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * Random.NextDouble() + 65))); 
                builder.Append(ch); 
            } 
            return builder.ToString(); 
        }  

        public static DateTime ConvertSpecialDateFormats(string dateString)
        {
            // Lower-cases the input and needs an exact phrase. Anything else, "7 days ago"
            // included, falls through to DateTime.MinValue, which the converters read as "not
            // special". Results are local midnight. AddMonths clamps the day, so the 31st minus
            // one month lands on the 30th in a 30-day month.
            switch (dateString.ToLower())
            {
                case "today":
                    return DateTime.Today;
                case "yesterday":
                    return DateTime.Today.AddDays(-1);
                case "2 days ago":
                    return DateTime.Today.AddDays(-2);
                case "3 days ago":
                    return DateTime.Today.AddDays(-3);
                case "4 days ago":
                    return DateTime.Today.AddDays(-4);
                case "5 days ago":
                    return DateTime.Today.AddDays(-5);
                case "6 days ago":
                    return DateTime.Today.AddDays(-6);
                case "1 week ago":
                    return DateTime.Today.AddDays(-7);
                case "2 weeks ago":
                    return DateTime.Today.AddDays(-14);
                case "3 weeks ago":
                    return DateTime.Today.AddDays(-21);
                case "1 month ago":
                    return DateTime.Today.AddMonths(-1);
                case "2 months ago":
                    return DateTime.Today.AddMonths(-2);
                case "3 months ago":
                    return DateTime.Today.AddMonths(-3);
                case "4 months ago":
                    return DateTime.Today.AddMonths(-4);
                case "5 months ago":
                    return DateTime.Today.AddMonths(-5);
                case "6 months ago":
                    return DateTime.Today.AddMonths(-6);
                case "7 months ago":
                    return DateTime.Today.AddMonths(-7);
                case "8 months ago":
                    return DateTime.Today.AddMonths(-8);
                case "9 months ago":
                    return DateTime.Today.AddMonths(-9);
                case "10 months ago":
                    return DateTime.Today.AddMonths(-10);
                case "11 months ago":
                    return DateTime.Today.AddMonths(-11);
                case "12 months ago":
                    return DateTime.Today.AddMonths(-12);
                case "1 year ago":
                    return DateTime.Today.AddYears(-1);                                       
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Relative phrases are tried first. After that comes ParseExact with a null provider, so
        /// the current culture is used. A parse failure is logged and gives DateTime.MinValue, and
        /// a null or empty input logs a warning and gives MinValue too.
        /// </summary>
        public static DateTime ConvertStringToDateUsingFormat(string dateString, string format)
        {
            if (!string.IsNullOrEmpty(dateString))
            {
                var specialFormatDate = ConvertSpecialDateFormats(dateString);
                // Any recognised phrase gives a date later than MinValue, so this returns early
                // and the exact format is never tried.
                if (specialFormatDate > DateTime.MinValue) return specialFormatDate;
                try
                {
                    return DateTime.ParseExact(dateString, format, null);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed parsing extracting Date from [" + dateString + "] using format [" + format + "]", false));
                }
            } else
            {
                LogWriter.Warn("Failed parsing extracting Date using format from NullOrEmptyString");
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Same flow as ConvertStringToDateUsingFormat, except that free-form text is parsed with
        /// the invariant culture.
        /// </summary>
        public static DateTime ConvertStringToDate(string dateString)
        {
            if (!string.IsNullOrEmpty(dateString))
            {
                var specialFormatDate = ConvertSpecialDateFormats(dateString);
                if (specialFormatDate > DateTime.MinValue) return specialFormatDate;
                try
                {
                    return DateTime.Parse(dateString, CultureInfo.InvariantCulture);                    
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed parsing extracting Date from [" + dateString + "]", false));
                }                
            } else
            {
                LogWriter.Warn("Failed parsing extracting Date from NullOrEmptyString");
            }
            return DateTime.MinValue;
        }

        public static string EnsureUrlHasDomain(string url, string domain)
        {
            if (!string.IsNullOrEmpty(url) && url.IndexOf("http://", StringComparison.Ordinal) == -1 && url.IndexOf("https://", StringComparison.Ordinal) == -1)
            {
                return domain + url;
            }
            return url;
        }

        public static string EnsureUrlHasHttpProtocol(string url)
        {
            if (!string.IsNullOrEmpty(url) && url.IndexOf("http://", StringComparison.Ordinal) == -1 && url.IndexOf("https://", StringComparison.Ordinal) == -1)
            {
                return "http://" + url;
            }
            return url;
        }

        public static string TruncateString(string stringToTruncate, int size)
        {
            // A negative size never passes this test, and Math.Max then yields an empty string.
            // ("abcdef",3) gives "abc" and ("abcdef",-1) gives "".
            if (stringToTruncate.Length <= size) { return stringToTruncate; }
            return stringToTruncate.Substring(0, Math.Max(size, 0));
        }

        /// <summary>
        /// Returns a path that does not exist yet by putting a counter before the extension. If
        /// "a.txt" exists it tries "a1.txt", then "a2.txt", and so on.
        /// </summary>
        public static string MakeFilepathSafe(string path)
        {
            // A path with no directory part stays relative, so it is checked in the current
            // directory.
            var directory = Path.GetDirectoryName(path);
            var filename = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);
            var pathForCheck = Path.Combine(directory, filename);
            var countExtension = "";
            // The counter starts empty, so the unchanged name is tried first. After that it counts
            // up numerically from 1.
            while (File.Exists(pathForCheck + countExtension + extension))
            {
                if (!countExtension.Equals(""))
                {
                    countExtension = (int.Parse(countExtension, CultureInfo.InvariantCulture) + 1).ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    countExtension = "1";
                }

            }
            return pathForCheck + countExtension + extension;
        }
        
        /// <summary>
        /// Meant for log text: null becomes the literal "NULL" and any other string is returned as
        /// it is.
        /// </summary>
        public static string SafeDumpString(string value)
        {
            return value ?? "NULL";
        }
        
        #region QueryString Shizzle
        public static string GetFileExtentionFromURL(string url)
        {
            // Uses the last dot before any query string.
            var queryStart = url.IndexOf("?", StringComparison.Ordinal);
            if (queryStart > -1) { url = url.Substring(0, queryStart); }
            int lastDot = url.LastIndexOf(".", StringComparison.Ordinal);   
         
            if (lastDot > -1)
            {
                string dotFileExt = url.Substring(lastDot + 1);                
                if (dotFileExt.Length >= 2 && dotFileExt.Length <= 4)
                {
                    return dotFileExt;
                }
            }

            return "";            
        }

        public static NameValueCollection GetNameValuePairsFromQueryString(string queryString)
        {
            // The caller passes only the part after "?". A name that repeats builds up several
            // values under one key.
            var newNameValues = new NameValueCollection();
			var seperateParams = queryString.Split(new [] {'&'});
            foreach (var eachParam in seperateParams)
            {
				// Split at the first '=' only, so values may contain '='; parameters without '='
				// are dropped. Nothing is URL-decoded.
				var seperateValues = eachParam.Split(new [] {'='}, 2);
                if (seperateValues.Length >= 2) 
                { 
                    newNameValues.Add(seperateValues[0], seperateValues[1]); 
                }
            }
            return newNameValues;
        }

        public static string GetQueryStringFromNameValuePairs(NameValueCollection nameValuePairs)
        {
            var queryString = "";
            // Builds "a=1&b=2" in key order, with nothing encoded. A key holding several values is
            // written as Get returns it, joined by commas, for example "n=x,y".
            foreach (var nameValue in nameValuePairs.AllKeys)
            {
                if (StringNotEmpty(queryString)) { queryString+="&";}
                queryString += nameValue + "=" + nameValuePairs.Get(nameValue);
            }
            return queryString;
        }

        public static NameValueCollection GetNameValuePairsFromQueryStringPartOfUrl(string url)
        {
			// Only a URL with exactly one "?" and text after it is parsed. A second "?" makes
			// three sections and gives an empty collection.
			var urlSections = url.Split(new [] {'?'}); 
            if (urlSections.Length == 2 && StringNotEmpty(urlSections[1])) 
            { 
                return GetNameValuePairsFromQueryString(urlSections[1]); 
            } 
            return new NameValueCollection();
        }
        #endregion        
        
        public static string URLEncode(string str)
        {
			// Uri.EscapeDataString percent-encodes every reserved character, so a space becomes
			// %20 rather than "+". Null passes through as null.
			return str == null ? null : Uri.EscapeDataString(str);
        }

        public static string URLDecode(string str)
        {
			return str == null ? null : Uri.UnescapeDataString (str);
        }

        public static bool MediaIsValidPreview(string url)
        {
            // True only when the base URL from URLStructure ends in ".mp3" or ".wav", compared
            // case-sensitively. Null or empty input gives false.
            if (!string.IsNullOrEmpty(url))
            {
                var urlStructure = new URLStructure(url);                
                if (urlStructure.GetBaseUrl().EndsWith(".mp3") || urlStructure.GetBaseUrl().EndsWith(".wav"))
                {                
                    return (true);
                }
            }
            return (false);
        }

        public static bool TrackNamesWithoutMixMatch(DLL_Track oTrackOne, DLL_Track oTrackTwo)
        {
            // Titles are compared after dropping a final bracketed suffix and loosely, so "Song
            // (Club Mix)" matches " song ". A null track gives false.
            return (oTrackOne != null && oTrackTwo != null &&
                   (StringsLooselyMatch(RemoveMixFromTrackName(oTrackOne.Title), RemoveMixFromTrackName(oTrackTwo.Title))));
        }

        public static bool StringsLooselyMatch(string stringOne, string stringTwo)
        {
            if (stringOne == null && stringTwo == null) { return true;}
            if (stringOne == null || stringTwo == null) { return false;}
            // Two nulls count as a match. Otherwise the strings are compared after trimming and
            // lower-casing in the current culture.
            return (stringOne.Trim().ToLower().Equals(stringTwo.Trim().ToLower()));
        }
        
        public static string RemoveInvalidCharactersFromString(string sourceString, string validCharacters)
        {
            string returnString = "";

            // Keeps, in their order, the characters that appear in validCharacters. ("a-b
            // c","abc") gives "abc".
            for (int i = 0; i < sourceString.Length; i++)
            {
                if (validCharacters.IndexOf(sourceString.Substring(i, 1), StringComparison.Ordinal) > -1)
                {
                    returnString += sourceString.Substring(i, 1);
                }
            }
            return returnString;
        }

        public static string RemoveMixFromTrackName(string fullTrackName)
        {
            var lastbracket = fullTrackName.LastIndexOf("(", StringComparison.Ordinal);         
            // Strips only when the title ends with ")" and cuts at the last "(". "Song (Extended
            // Mix)" gives "Song" and "Song (A) B" is unchanged. "Song (a (b))" gives "Song (a".
            if (lastbracket > -1 && fullTrackName.EndsWith(")"))
            {
                return fullTrackName.Substring(0, lastbracket).Trim();
            }
            return fullTrackName;
        }

        public static string RemoveOriginalMixSuffixFromTrackTitle(string title)
        {            
            // Removes only these exact casings and leaves surrounding spaces, so "Song (Original
            // Mix)" becomes "Song ".
            if (!string.IsNullOrEmpty(title))
            {
                title = title.Replace("(Original Mix)", "");                
                title = title.Replace("(Original mix)", "");
                title = title.Replace("(original mix)", "");
                title = title.Replace("(Original)", "");
                title = title.Replace("(original)", "");
            }
            return (title);
        }  
       
        public static string GetTrackID(DLL_Track oTrack)
        {
            if (oTrack != null)
            {
                // Title and artist are lower-cased and joined first, so only the lower-case
                // "(original mix)" and "(original)" patterns can match here. The word and
                // punctuation removal that follows lets spelling variants of the same track hash
                // to one ID. A null track gives "".
                var titleAndArtist = RemoveOriginalMixSuffixFromTrackTitle((oTrack.Title + oTrack.Artist).ToLower());

                // Remove any unwanted chars from string 
                titleAndArtist = titleAndArtist.Replace("recordings", "").Replace("records", "").Replace(".", "").Replace(",", "").Replace("-", "").Replace("\\", "").Replace("/", "").Replace("\"", "").Replace("'", "" ).Replace(" ", "");

                // Return a hash of the result string
                return (HashString(titleAndArtist));
            }
            return "";
        }

        /// <summary>
        /// MD5 of the UTF-8 bytes (the same bytes as ASCII for plain ASCII text), so titles
        /// differing only in accented or non-Latin characters produce different IDs. The result
        /// is always 32 lower-case hex characters.
        /// </summary>
        public static string HashString(string value)
        {
            var md5 = new MD5CryptoServiceProvider();
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            bytes = md5.ComputeHash(bytes);
            string hexHash = "";
            for (int i = 0; i < bytes.Length; i++)
            {
                // "x2" writes two digits for each byte, so leading zeros stay (0x0A gives "0a")
                // and the 16 bytes give a fixed-width string.
                hexHash += bytes[i].ToString("x2").ToLower();
            }
            return hexHash;
        }

        #region stringmanipulation
        public static string StripHTMLToPlainText(string sStringToStrip)
        {
            // Line-break tags become "\r" before the tag regex runs, so breaks survive. Entities
            // are decoded last, so text such as "&lt;b&gt;" is kept as "<b>" rather than removed
            // as a tag.
            sStringToStrip = sStringToStrip.Replace("<br>", "\r");
            sStringToStrip = sStringToStrip.Replace("<br/>", "\r");
            sStringToStrip = sStringToStrip.Replace("<br />", "\r");
            sStringToStrip = Regex.Replace(sStringToStrip, @"<[^>]*>", string.Empty, RegexOptions.IgnoreCase);
            sStringToStrip = HttpUtility.HtmlDecode(sStringToStrip);

            return sStringToStrip;
        }

        public static string TakeOutNameComma(string nameToChange)
        {
            // Swaps at the first comma only: "Smith, John" gives "John Smith" and "Smith, John,
            // Jr" gives "John, Jr Smith". A name with no comma is unchanged.
            int firstComma = nameToChange.IndexOf(",", StringComparison.Ordinal);
            if (firstComma > -1)
            {
                var surname = nameToChange.Substring(0, firstComma);
                var otherNames = nameToChange.Substring(firstComma + 1, nameToChange.Length - (firstComma + 1));
                return otherNames.Trim() + " " + surname.Trim();
            }
            return nameToChange;
        }
        #endregion

        public static string DecodeHTMLEntities(string sStringToDecode)
        {
            // Collapsing "&amp;#" first lets double-encoded numeric entities such as "&amp;#39;"
            // end as "'". Named entities replaced before "&amp;" are decoded only once, so
            // "&amp;lt;" ends as "&lt;". Those replaced after it, such as "&euro;", are also
            // decoded when they arrive as "&amp;euro;". Entities not listed stay as they are.
            if (sStringToDecode.Contains("&amp;#"))
            {
                sStringToDecode = sStringToDecode.Replace("&amp;#", "&#");
            }
            return sStringToDecode.Replace("&nbsp;", " ")
                                    .Replace("&lt;", "<")
                                    .Replace("&gt;", ">")
                                    .Replace("&quot;", "\"")
                                    .Replace("&apos;", "'")
                                    .Replace("&amp;", "&")
                                    .Replace("&uuml;", "ü")
                                    .Replace("&Uuml;", "Ü")
                                    .Replace("&#60;", "<")
                                    .Replace("&#060;", "<")
                                    .Replace("&#62;", ">")
                                    .Replace("&#062;", ">")
                                    .Replace("&#x24;", "$")
                                    .Replace("&#34;", "\"")
                                    .Replace("&#034;", "\"")
                                    .Replace("&#39;", "'")
                                    .Replace("&#039;", "'")
                                    .Replace("&#38;", "&")
                                    .Replace("&#038;", "&")
                                    .Replace("&cent;", "¢")
                                    .Replace("&pound;", "£")
                                    .Replace("&#163;", "£")
                                    .Replace("&yen;", "¥")
                                    .Replace("&#165;", "¥")
                                    .Replace("&euro;", "€")
                                    .Replace("&#8364;", "€")
                                    .Replace("&#x20AC;", "€")
                                    .Replace("&copy;", "©")
                                    .Replace("&reg;", "®")
                                    .Replace("&trade;", "™")
                                    .Replace("&acirc;", "â")
                                    .Replace("&eacute;", "é")
                                    .Replace("&laquo;", "«")
                                    .Replace("&auml;", "ä")
                                    .Replace("&Auml;", "Ä")
                                    .Replace("&iacute;", "í")
                                    .Replace("&Iacute;", "Í");
        }

        /// <summary>
        /// Pairs are kept in the order added. Duplicates are allowed, and each one is applied.
        /// </summary>
        public void AddToken(string sNewTokenKey, string sNewTokenValue)
        {
            _tokensToSet.Add(new Token(sNewTokenKey, sNewTokenValue));
        }

        /// <summary>
        /// Replaces each token's value with its name, in the order added, so an earlier replacement
        /// can create or consume text that a later token matches. With token ("{ID}","42"), "id 42"
        /// becomes "id {ID}".
        /// </summary>
        public string TokeniseString(string sStringToTokenise)
        {
            var tokenisedString = sStringToTokenise;
            var tokenIterator = _tokensToSet.GetEnumerator();
            while (tokenIterator.MoveNext())
            {
                if (tokenIterator.Current != null)
                {
                    var iterationToken = (Token) tokenIterator.Current;
                    tokenisedString = tokenisedString.Replace(iterationToken.TokenValue, iterationToken.TokenName);
                }
            }
            return tokenisedString;    
        }

        /// <summary>
        /// Always upper-cases the first character. Unless onlyFirst is set, it also upper-cases
        /// each character after a space, "(" or apostrophe and lower-cases every other character.
        /// "the DJ's (club mix)" becomes "The Dj'S (Club Mix)". Null gives null.
        /// </summary>
        public static string Capitalise(string stringToCapitalise, bool onlyFirst = false)
        {
            if (stringToCapitalise != null)
            {
                var charArray = stringToCapitalise.ToCharArray();
                if (charArray.Length >= 1)
                {
                    if (char.IsLower(charArray[0]))
                    {
                        charArray[0] = char.ToUpper(charArray[0]);
                    }
                }

                if (!onlyFirst)
                {
                    for (var i = 1; i < charArray.Length; i++)
                    {
                        if (charArray[i - 1] == ' ' || charArray[i - 1] == '(' || charArray[i - 1] == '\'')
                        {
                            if (char.IsLower(charArray[i])) { charArray[i] = char.ToUpper(charArray[i]); }
                        }
                        else
                        {
                            if (char.IsUpper(charArray[i])) { charArray[i] = char.ToLower(charArray[i]); }
                        }
                    }
                }
                return new String(charArray);
            }
            return null;
        }

        /// <summary>
        /// Does the reverse of TokeniseString, turning names back into values in the same order, so
        /// the order tokens were added matters both ways.
        /// </summary>
        public string DetokeniseString(string sStringToDeTokenise)
        {
            var detokenisedString = sStringToDeTokenise;
            var tokenIterator = _tokensToSet.GetEnumerator();
            while (tokenIterator.MoveNext())
            {
                if (tokenIterator.Current != null)
                {
                    var iterationToken = (Token) tokenIterator.Current;
                    detokenisedString = detokenisedString.Replace(iterationToken.TokenName, iterationToken.TokenValue);
                }
            }
            return detokenisedString;    
        }
       
        public void ClearTokens()
        {
            _tokensToSet.Clear();    
        }

        /// <summary>
        /// Empty input, "album only" and "name your price" give PriceData(0,"",""). Otherwise
        /// entities become currency symbols, the comma is handled, a space goes before the first
        /// digit, and the text is split on spaces into a price and a currency indicator. "£0.99"
        /// gives "£" and 0.99, and "€0,20" gives "€" and 0.20.
        /// </summary>
        public static PriceData ParsePriceDataFromString(string priceString)
        {
            if (!string.IsNullOrEmpty(priceString) && !priceString.ToLower().Trim().Equals("album only") && !priceString.ToLower().Trim().Equals("name your price"))
            {
               var priceData = new PriceData();
                LogWriter.Debug("Parsing price data from [" + priceString + "]");
                // Kill the nasty spaces and characters
                priceString = priceString.Replace("&pound;", "£");
                priceString = priceString.Replace("&#163;", "£");
                priceString = priceString.Replace("&euro;", "€");
                priceString = priceString.Replace("&#128;", "€");
                priceString = priceString.Replace("&#8364;", "€");
                priceString = priceString.Replace("&#x24;", "$");
                priceString = priceString.Replace("&#36;", "$");
                priceString = priceString.Replace("&yen;", "¥");
                priceString = priceString.Replace("&#165;", "¥");
                priceString = priceString.Replace("&nbsp;", "");
                priceString = priceString.Trim();
                // Non-breaking spaces become ordinary spaces after the trim, so inside the string
                // they act as separators in the split below.
                priceString = priceString.Replace('\u00A0', ' ');
                // Some stores use a comma in place of a decimal point (eg. &euro;0,20), so remove a comma and  
                // if there is no decimal, it must be a 2 decimal place currency, so add a decimal if needed
                if (priceString.IndexOf(",", StringComparison.Ordinal) > -1)
                {
                    // With a dot present the comma is taken as a thousands separator and removed,
                    // so "1,234.50" gives "1234.50". With no dot, "0,20" gives "0.20".
                    priceString = priceString.Replace(",", priceString.IndexOf(".", StringComparison.Ordinal) == -1 ? "." : "");
                }

                LogWriter.Debug("HTML, comma and spaces cleaned [" + priceString + "]");
                var indexOfFirstNumber = IndexOfFirstNumber(priceString);
                // Splits a currency prefix from the digits, so "$5" becomes "$ 5". Nothing happens
                // when a digit comes first or already follows a space.
                if (indexOfFirstNumber > 0 && !priceString.Substring(indexOfFirstNumber - 1, 1).Equals(" "))
                {
                    priceString = priceString.Substring(0, indexOfFirstNumber) + " " + priceString.Substring(indexOfFirstNumber);    
                }
                LogWriter.Debug("Currency indicator and price separated [" + priceString + "]");

                var priceElements = priceString.Split(' ');
                foreach (var priceElement in priceElements)
                {
                    LogWriter.Debug("Analysing element [" + priceElement + "]");
                    var extractedPriceInElement = false;
                    // The loop reads a Price of -1 as "no price yet". Once a price is set, later
                    // elements can only be the currency, so the last non-price element wins: "9.99
                    // EUR" gives 9.99 and "EUR".
                    if (priceData.Price.Equals(-1))
                    {
                        double dummyOutVar;
                        // A single character is parsed only if it is numeric, so a symbol such as
                        // "£" goes straight to the currency. Longer elements such as "USD" are
                        // parsed anyway and become the currency when the parse throws.
                        if (priceElement.Length != 1 || (Double.TryParse(priceElement, NumberStyles.Any, CultureInfo.InvariantCulture, out dummyOutVar))) // not a single character          
                        {                           
                            extractedPriceInElement = true;
                            try
                            {
                                priceData.Price = Double.Parse(priceElement, CultureInfo.InvariantCulture);
                                LogWriter.Debug("Extracted as price element [" + priceData.Price + "]");
                            }
                            catch (Exception ex)
                            {
                                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed parsing Double for price from [" + priceElement + "]", false));
                            }
                        }
                    }
                    // Reached by elements that were not parsed, by elements whose parse failed,
                    // and by every element after the price.
                    if (!extractedPriceInElement || priceData.Price.Equals(-1))
                    {                       
                        priceData.CurrencyIndicator = priceElement.Trim();
                        LogWriter.Debug("Extracted as currency indicator element [" + priceData.CurrencyIndicator + "]");
                    }                    
                }         
                return priceData;
            }
            return new PriceData(0, "", "");
        }

        /// <summary>
        /// Tests one character at a time with StringIsNumber under the current culture. Gives -1
        /// when no character parses.
        /// </summary>
        public static int IndexOfFirstNumber(string stringToSearch)
        {
            for (int i = 0; i < stringToSearch.Length; i++)
            {
                if (StringIsNumber(stringToSearch.Substring(i, 1))) return i;
            }
            return -1;
        }

        public static bool StringIsNumber(string stringToTest)
        {
            double tempNum;
            return double.TryParse(stringToTest, out tempNum);
        }   
        
        /// <summary>
        /// Gives 0 both for "0" and for null or unparsable input, because TryParse sets the out
        /// value to 0 when it fails.
        /// </summary>
        public static int StringToInt(string stringToConvert)
        {
            int converted;
            int.TryParse(stringToConvert, out converted);
            return converted;
        }        

        public static bool StringNotEmpty(string stringToTest)
        {
            // Whitespace-only strings count as not empty.
            return (stringToTest != null && !stringToTest.Equals(""));
        }

        /// <summary>
        /// A missing file gives "" rather than an error. StreamReader reads as UTF-8 unless the
        /// file starts with a byte order mark naming another encoding.
        /// </summary>
        public static string LoadFileIntoString(string filePath)
        {
            var returnString = "";
            if (File.Exists(filePath))
            {
                StreamReader newReader = new StreamReader(filePath);
                returnString = newReader.ReadToEnd();
                newReader.Close();
            }
            return returnString;
        }

        public static void SaveStringIntoFile(string filePath, string stringToSave)
        {
            // Creates the file or overwrites it whole.
            File.WriteAllText(filePath, stringToSave);
        }

        /// <summary>
        /// Spaces become underscores. Any character outside letters, digits and "()_-." is replaced
        /// by the decimal values of its UTF-8 bytes run together, so "&amp;" becomes "38" and "é"
        /// becomes "195169". Null gives null.
        /// </summary>
        public static string MakeStringPathSafe(string stringToCheck)
        {
            if (stringToCheck != null)
            {
                string returnString = "";
                stringToCheck = stringToCheck.Replace(" ", "_");
                // Cut long strings: if longer than 200 chars, prefix the hashcode of the 1st 100 chars (as hex)
                // and then the remainder of the string.
                if (stringToCheck.Length > 200)
                {
                    // The hex hash is at most 8 characters, so a 250-character input shrinks to at
                    // most 158 characters before escaping. Escaping may lengthen it again.
                    stringToCheck = string.Format("{0:X}", stringToCheck.Substring(0, 100).GetHashCode()) + stringToCheck.Substring(100);    
                }
                for (int i = 0; i < stringToCheck.Length; i++)
                {                    
                    if ("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789()_-.".IndexOf(stringToCheck.Substring(i, 1), StringComparison.Ordinal) == -1)
                    {
                        var bytes = Encoding.UTF8.GetBytes(stringToCheck.Substring(i, 1));
                        foreach (byte b in bytes)
                        {
                            returnString += b.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                    else
                    {
                       returnString += stringToCheck.Substring(i, 1);
                    }
                }
                return returnString;
            }
            return null;
        }

        /// <summary>
        /// Same escaping as MakeStringPathSafe, followed by a case-sensitive ".mp3" check, so
        /// "Track.MP3" becomes "Track.MP3.mp3".
        /// </summary>
        public static string MakeMp3StringPathSafe(string stringToCheck)
        {
            if (stringToCheck != null)
            {
                var returnString = "";
                stringToCheck = stringToCheck.Replace(" ", "_");
                // Cut long strings: if longer than 200 chars, prefix the hashcode of the 1st 100 chars (as hex)
                // and then the remainder of the string.
                if (stringToCheck.Length > 200)
                {
                    stringToCheck = string.Format("{0:X}", stringToCheck.Substring(0, 100).GetHashCode()) + stringToCheck.Substring(100);
                }
                for (int i = 0; i < stringToCheck.Length; i++)
                {
                    if ("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789()_-.".IndexOf(stringToCheck.Substring(i, 1), StringComparison.Ordinal) == -1)
                    {
                        var bytes  = Encoding.UTF8.GetBytes(stringToCheck.Substring(i, 1));
                        foreach (var b in bytes)
                        {
                            returnString += b.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                    else
                    {
                        returnString += stringToCheck.Substring(i, 1);
                    }
                }
                if (!returnString.EndsWith(".mp3")) returnString += ".mp3";
                return returnString;
            }
            return null;
        }

        public static bool ToBoolean(string stringToCheck)
        {
            // Only "true" or "yes", in any case, give true. Null, "1" and everything else give
            // false.
            return (stringToCheck != null && (stringToCheck.ToLower().Equals("true") || stringToCheck.ToLower().Equals("yes")));
        }
        
        /// <summary>
        /// The Version constructor throws on null or badly formed strings, and nothing here catches
        /// that.
        /// </summary>
        public static Version ConvertVersionString(string versionString) { return new Version(versionString); }

        /// <summary>
        /// Output looks like "source|price,source|price". ("Shop,A", 1.5) gives
        /// "Shop%PLPSEP%A|1.5", and the invariant culture keeps the decimal point as ".".
        /// </summary>
        public static string LegacyPricesListToString(List<DLL_LegacyTrackPrice> pricesList)
        {
            string returnString = "";
            // Commas and pipes are delimiters, so they are escaped within Source and Price
            // can be reversed in LegacyPricesStringToList using inverse operation
            for (int i = 0; i < pricesList.Count; i ++)
            {
                if (i > 0) { returnString += ","; } 
                returnString += pricesList[i].Source.Replace(','.ToString(CultureInfo.InvariantCulture), "%PLPSEP%").Replace('|'.ToString(CultureInfo.InvariantCulture), "%PLKVSEP%") + "|" +
                       pricesList[i].Price.ToString(CultureInfo.InvariantCulture).Replace(','.ToString(CultureInfo.InvariantCulture), "%PLPSEP%").Replace('|'.ToString(CultureInfo.InvariantCulture), "%PLKVSEP%");
            }
            return returnString;
        }  
        
        /// <summary>
        /// Null or empty input gives an empty list. Every comma-separated entry must contain a pipe
        /// followed by a number in invariant format, or the index or parse throws.
        /// </summary>
        public static List<DLL_LegacyTrackPrice> LegacyPricesStringToList(string pricesString)
        {
            var returnList = new List<DLL_LegacyTrackPrice>();
            if (pricesString != null && !pricesString.Equals(""))
            {
                var pricesListSplit = new List<string>(pricesString.Split(','));
                foreach (var keyValString in pricesListSplit)        
                {
                    var keyAndVal = keyValString.Split('|');
                    returnList.Add(new DLL_LegacyTrackPrice(keyAndVal[0].Replace("%PLPSEP%", ','.ToString(CultureInfo.InvariantCulture)).Replace("%PLKVSEP%", '|'.ToString(CultureInfo.InvariantCulture)), Double.Parse(keyAndVal[1].Replace("%PLPSEP%", ','.ToString(CultureInfo.InvariantCulture)).Replace("%PLKVSEP%", '|'.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture)));
                }
            }
            return returnList;
        }

        /// <summary>
        /// Null entries are skipped. Empty entries add nothing but can still trigger a later
        /// separator, except at the start: ["", "a", null, "b"] with "," gives "a,b".
        /// </summary>
        public static string StringListToString(List<string> stringList, string separator)
        {
            var returnString = "";
            if (stringList != null)
            {
                for (int i = 0; i < stringList.Count; i++)
                {
                    if (stringList[i] != null)
                    {
                        if (!string.IsNullOrEmpty(returnString))
                        {
                            returnString += separator;
                        }
                        returnString += stringList[i];
                    }
                }
            }
            return returnString;
        }

        /// <summary>
        /// Every position gets a separator after the first, even null ones, which add nothing:
        /// ["a", null, "b"] gives "a,,b".
        /// </summary>
        public static string StringArrayToString(string[] stringList, string separator)
        {
            var returnString = "";
            for (int i = 0; i < stringList.Length; i++)
            {
                if (i > 0) { returnString += separator; }
                returnString += stringList[i];
            }
            return returnString;
        }

        #region Cookie Functions
        public static string DumpCookieToString(Cookie cookie)
        {
            return "CookieName[" + cookie.Name + "] CookiePath[" + cookie.Path + "] CookieValue[" + cookie.Value + "] CookieDomain[" + cookie.Domain + "]";
        }

        /// <summary>
        /// Reads header-style text such as "a=1; b=2", splitting on ";" and then at the first "=".
        /// Names and values are trimmed, and every cookie gets the given path and domain. Pieces
        /// without "=", such as the empty piece after a trailing ";", are logged and skipped.
        /// </summary>
        public static Cookie[] GetCookiesFromString(string path, string domain, string cookiesString)
        {
            LogWriter.Debug(string.Format("Getting cookies from CookieString Path[{0}] Domain[{1}] CookiesStringLength[{2}]", path, domain, cookiesString == null ? 0 : cookiesString.Length));
            var returnCookies = new List<Cookie>();
            if (!string.IsNullOrEmpty(cookiesString))
            {
                var indCookies = cookiesString.Split(';');
                foreach (var indCookie in indCookies)
                {
                    LogWriter.Debug("Extracting cookie from CookieString");
                    // Split at the first '=' only, so a value that itself contains '=' is kept
                    // whole.
                    var indCookieElements = indCookie.Split(new[] {'='}, 2);
                    if (indCookieElements.Length == 2)
                    {
                        var cookieName = indCookieElements[0].Trim();
                        var cookieValue = indCookieElements[1].Trim();
                        var newCookie = new Cookie(cookieName, cookieValue, path, domain);
                        returnCookies.Add(newCookie);
                        LogWriter.Debug(string.Format("Cookie Created [{0}]", newCookie.Name));
                    }
                    else
                    {
                        LogWriter.Debug(string.Format("Cookie elements not a pair, Count[{0}]", indCookieElements.Length));  
                    }
                }
            }
            return returnCookies.ToArray();
        }
        #endregion

        /// <summary>
        /// Writes one "Key[k] Value[v]" per value, separated by spaces, so a key with two values
        /// appears twice. Keys with no values are left out.
        /// </summary>
        public static string DumpNameValueCollectionToString(NameValueCollection nameValueCollection)
        {
            string stringToReturn = "";
            for (var i = 0; i < nameValueCollection.Count; i++)
            {
                var key = nameValueCollection.GetKey(i);
                var values = nameValueCollection.GetValues(key);
                if (values == null || values.Length == 0) continue;
                foreach (var value in values)
                {
                    if (stringToReturn.Length > 0) { stringToReturn += " "; }
                    stringToReturn += "Key[" + key + "] Value[" + value + "]";    
                }                
            }
            return stringToReturn;
        }

        public static string DumpCookieContainerToString(CookieContainer cookieContainer, string path)
        {
            string stringToReturn = "";
            // path must be an absolute URI, because new Uri(path) throws otherwise. Only cookies
            // the container would send to that URI are listed.
            foreach (Cookie cookie in cookieContainer.GetCookies(new Uri(path)))
            {
                if (stringToReturn.Length > 0) { stringToReturn += " "; }
                stringToReturn += "Name[" + cookie.Name + "] Value[" + cookie.Value + "] Domain[" + cookie.Domain + "]";
            }
            return stringToReturn;            
        }

        /// <summary>
        /// The only instance state, used by AddToken, TokeniseString, DetokeniseString and
        /// ClearTokens. Each StringHelper instance has its own list.
        /// </summary>
        private readonly ArrayList _tokensToSet = new ArrayList();         
        protected static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType); 
        /// <summary>
        /// Created once, so every RandomString call draws from one sequence instead of reseeding on
        /// each call.
        /// </summary>
        private static readonly Random Random = new Random();
    }
    
    /// <summary>
    /// A name and value pair: TokeniseString turns TokenValue text into TokenName, and
    /// DetokeniseString turns TokenName back into TokenValue.
    /// </summary>
    public struct Token
    {
        public string TokenName;
        public string TokenValue;

        public Token(string newTokenName, string newTokenValue)
        {
            TokenName = newTokenName;
            TokenValue = newTokenValue;
        }
    }    
}
