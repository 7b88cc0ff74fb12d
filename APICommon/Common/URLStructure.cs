using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;

namespace APICommon.Common
{
    /// <summary>
    /// A URL split into its base (everything before '?') and its ordered query parameters, so
    /// that single parameters can be read and replaced.
    /// </summary>
    public class URLStructure
    {
        private readonly string _baseUrl;
        private readonly List<KeyValuePair<string, string>> _parameters = new List<KeyValuePair<string, string>>();

        public URLStructure(string url)
        {
            url = url ?? "";
            var fragmentStart = url.IndexOf('#');
            if (fragmentStart > -1)
            {
                url = url.Substring(0, fragmentStart);
            }
            var queryStart = url.IndexOf('?');
            _baseUrl = queryStart > -1 ? url.Substring(0, queryStart) : url;
            if (queryStart > -1)
            {
                foreach (var pair in url.Substring(queryStart + 1).Split('&'))
                {
                    if (pair.Length == 0) continue;
                    var equals = pair.IndexOf('=');
                    _parameters.Add(equals > -1
                        ? new KeyValuePair<string, string>(pair.Substring(0, equals), pair.Substring(equals + 1))
                        : new KeyValuePair<string, string>(pair, ""));
                }
            }
        }

        public string GetBaseUrl()
        {
            return _baseUrl;
        }

        /// <summary>
        /// The scheme and host (with port) of the URL, e.g. "http://host:8080"; empty for a
        /// relative URL.
        /// </summary>
        public string GetDomainUrl()
        {
            var schemeEnd = _baseUrl.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd < 0)
            {
                return "";
            }
            var pathStart = _baseUrl.IndexOf('/', schemeEnd + 3);
            return pathStart > -1 ? _baseUrl.Substring(0, pathStart) : _baseUrl;
        }

        public string GetQueryString()
        {
            var pairs = new List<string>();
            foreach (var parameter in _parameters)
            {
                pairs.Add(parameter.Key + "=" + parameter.Value);
            }
            return string.Join("&", pairs);
        }

        public string GetUrl()
        {
            var query = GetQueryString();
            return query.Length > 0 ? _baseUrl + "?" + query : _baseUrl;
        }

        /// <summary>
        /// Sets the parameter's value in place, or appends the parameter when it is absent.
        /// </summary>
        public void UpdateParameter(string name, string value)
        {
            var encoded = HttpUtility.UrlEncode(value ?? "");
            var index = _parameters.FindIndex(p => p.Key == name);
            if (index > -1)
            {
                _parameters[index] = new KeyValuePair<string, string>(name, encoded);
            }
            else
            {
                _parameters.Add(new KeyValuePair<string, string>(name, encoded));
            }
        }

        /// <summary>
        /// The page number held by the parameter; 1 when the URL has none.
        /// </summary>
        public int GetCurrentPaginationPage(string parameterName)
        {
            int page;
            var parameter = _parameters.Find(p => p.Key == parameterName);
            if (parameter.Key != null && int.TryParse(HttpUtility.UrlDecode(parameter.Value), NumberStyles.Integer, CultureInfo.InvariantCulture, out page))
            {
                return page;
            }
            return 1;
        }
    }
}
