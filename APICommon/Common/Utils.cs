using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web;
using log4net;

namespace APICommon.Common
{
    public static class Utils
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly string[] CoverArtExtensions = { ".jpg", ".jpeg", ".png", ".gif" };

        public static URLStructure GetStructureFromURL(string url)
        {
            return new URLStructure(url);
        }

        /// <summary>
        /// The query string's parameters, URL-decoded (every caller asks for that); keys keep their
        /// order.
        /// </summary>
        public static NameValueCollection ParseQueryString(string queryString, bool decode)
        {
            return HttpUtility.ParseQueryString(queryString ?? "");
        }

        public static void AddGenreToTrack(DLL_Track track, string genre)
        {
            if (string.IsNullOrEmpty(genre))
            {
                return;
            }
            if (!track.Genres.Exists(g => string.Equals(g, genre, StringComparison.OrdinalIgnoreCase)))
            {
                track.Genres.Add(genre);
            }
        }

        /// <summary>
        /// The date format of a day, month and year string such as "25-12-2013" or "2013-12-25",
        /// day first unless the middle part is above 12; null when the string is not three parts
        /// with the year first or last.
        /// </summary>
        public static string GetFormatFromDateString(string dateString, string separator)
        {
            var parts = (dateString ?? "").Split(new[] { separator }, StringSplitOptions.None);
            if (parts.Length != 3)
            {
                return null;
            }
            if (parts[0].Length == 4)
            {
                return "yyyy" + separator + "MM" + separator + "dd";
            }
            int middle;
            if (parts[2].Length == 4 && int.TryParse(parts[1], out middle))
            {
                return middle > 12 ? "MM" + separator + "dd" + separator + "yyyy" : "dd" + separator + "MM" + separator + "yyyy";
            }
            return null;
        }

        /// <summary>
        /// Whether a price's format is the lossless or the lossy kind asked for. Stem formats
        /// match only when stems are not excluded.
        /// </summary>
        public static bool TrackFormatMatches(string format, bool lossless, bool excludeStems)
        {
            if (string.IsNullOrEmpty(format))
            {
                return false;
            }
            var lowerFormat = format.ToLowerInvariant();
            if (excludeStems && lowerFormat.Contains("stem"))
            {
                return false;
            }
            var isLossless = lowerFormat.Contains("wav") || lowerFormat.Contains("aif") || lowerFormat.Contains("flac") || lowerFormat.Contains("lossless");
            return lossless == isLossless;
        }

        public static double ConvertBytesToMegabytes(long bytes)
        {
            return bytes / 1024d / 1024d;
        }

        public static long CalculateFolderSize(string folder)
        {
            long size = 0;
            if (Directory.Exists(folder))
            {
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    size += new FileInfo(file).Length;
                }
            }
            return size;
        }

        /// <summary>
        /// Throws on a name that is not a member of the enum.
        /// </summary>
        public static T EnumFromString<T>(string value)
        {
            return (T)Enum.Parse(typeof(T), value.Trim(), true);
        }

        public static string GetJustNameFromFilepath(string filePath)
        {
            return Path.GetFileName(filePath);
        }

        public static bool EnsureDirectoryExists(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                return false;
            }
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            return Directory.Exists(directory);
        }

        /// <summary>
        /// The cover art file saved under this path with any of the image extensions; null when
        /// there is none.
        /// </summary>
        public static string FindCoverArtFileUsingDifferentExtentions(string pathWithoutExtension)
        {
            foreach (var extension in CoverArtExtensions)
            {
                if (File.Exists(pathWithoutExtension + extension))
                {
                    return pathWithoutExtension + extension;
                }
            }
            return null;
        }

        /// <summary>
        /// A file path in the preload folder named after the track, with the preview's extension
        /// (".mp3" when the URL has none), numbered when the name is taken.
        /// </summary>
        public static string MakeUniqueSafePreloadPreviewFilepath(string preloadRoot, DLL_Track track, string fileUrl)
        {
            var extension = Path.GetExtension(new URLStructure(fileUrl).GetBaseUrl());
            if (string.IsNullOrEmpty(extension) || extension.Length > 5)
            {
                extension = ".mp3";
            }
            var name = track.Artist + " - " + track.Title;
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '_');
            }
            var path = Path.Combine(preloadRoot, name + extension);
            for (var number = 2; File.Exists(path); number++)
            {
                path = Path.Combine(preloadRoot, name + " (" + number + ")" + extension);
            }
            return path;
        }

        public static void TruncateFile(string filePath, long maxSize)
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Write))
            {
                stream.SetLength(maxSize);
            }
        }

        /// <summary>
        /// The folder application reports are written to; the temporary folder when not set.
        /// </summary>
        public static string ApplicationReportLocation { get; set; }

        /// <summary>
        /// Writes an application report (the exception if any, the user's e-mail address and
        /// description, the settings with the proxy password masked, the versions) as XML and
        /// returns the file's path; null when it could not be written.
        /// </summary>
        public static string CreateApplicationReport(Exception exception, string reportName, string emailAddress, string description, DLL_Settings settings)
        {
            try
            {
                var reportSettings = ObjectCopier.Clone(settings);
                if (reportSettings != null && !string.IsNullOrEmpty(reportSettings.ProxyPassword))
                {
                    reportSettings.ProxyPassword = new string('*', reportSettings.ProxyPassword.Length);
                }

                var versions = new StringBuilder();
                var entryAssembly = Assembly.GetEntryAssembly();
                if (entryAssembly != null)
                {
                    versions.AppendLine(entryAssembly.GetName().Name + ": " + entryAssembly.GetName().Version);
                }
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var name = assembly.GetName();
                    if (name.Name == "Core" || name.Name == "APICommon")
                    {
                        versions.AppendLine(name.Name + ": " + name.Version);
                    }
                }
                versions.Append("Runtime: " + Environment.Version);

                var report = new ApplicationReport
                {
                    Name = reportName,
                    Created = DateTime.Now,
                    EmailAddress = emailAddress,
                    Description = description,
                    ExceptionInfo = exception == null ? null : ErrorHandler.ExtractExceptionInfo(exception, true),
                    Versions = versions.ToString(),
                    OperatingSystem = Environment.OSVersion.ToString(),
                    Settings = reportSettings
                };

                var folder = string.IsNullOrEmpty(ApplicationReportLocation) ? Path.GetTempPath() : ApplicationReportLocation;
                EnsureDirectoryExists(folder);
                var reportPath = Path.Combine(folder, reportName + "_" + report.Created.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".xml");
                File.WriteAllText(reportPath, SerializerHelper.SerializeToXml(report), Encoding.UTF8);
                return reportPath;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed creating application report [" + reportName + "]", false));
                return null;
            }
        }

        /// <summary>
        /// Sends a report written by CreateApplicationReport to the vendor API.
        /// </summary>
        public static SendCrashReportResult SendApplicationReport(string reportPath)
        {
            try
            {
                var report = SerializerHelper.DeserializeFromXml<ApplicationReport>(File.ReadAllText(reportPath, Encoding.UTF8));
                var response = ApiUtils.Post<ApplicationReport, OperationResponse>("ApplicationReport", report);
                return new SendCrashReportResult { Successful = response.Success, Message = response.Message };
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed sending application report [" + reportPath + "]", false));
                return new SendCrashReportResult { Successful = false, Message = "The report could not be sent, please try again later" };
            }
        }
    }
}
