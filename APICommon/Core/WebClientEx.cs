using System;
using System.Net;

namespace APICommon.Core
{
    /// <summary>
    /// A WebClient whose requests time out instead of hanging on a stalled download.
    /// </summary>
    public class WebClientEx : WebClient
    {
        private const int TimeoutMilliseconds = 60000;

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            if (request != null)
            {
                request.Timeout = TimeoutMilliseconds;
            }
            return request;
        }
    }
}
