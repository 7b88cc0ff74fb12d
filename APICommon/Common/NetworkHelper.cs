using System.IO;
using System.Net;
using System.Text;

namespace APICommon.Common
{
    public static class NetworkHelper
    {
        /// <summary>
        /// The body of a GET, through the system's proxy; throws a WebException on failure.
        /// </summary>
        public static string GetContentFromURL(string url)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                return client.DownloadString(url);
            }
        }

        /// <summary>
        /// The free space, in megabytes, of the drive that holds the path.
        /// </summary>
        public static long GetDiskSpaceFromPathInMB(string path)
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
            return drive.AvailableFreeSpace / 1024 / 1024;
        }
    }
}
