// Stand-in for the Facebook sign-in that FacebookManager uses: the dialogs on www.facebook.com and
// the profile on graph.facebook.com, over plain http and with no real keys. A user is a short name
// (letters, digits, '.', '-', '_'), and everything follows from it:
//   access token   "standin-<user>"
//   id             a number worked out from the user, the same every time
//   name, email    "<User> Tester", "<user>@mail.example"
// Served:
//   /dialog/oauth?...&redirect_uri=..   a sign-in form; with user=<user> (the form's field) a page
//                                       that moves on (meta refresh and link) to
//                                       <redirect_uri>#access_token=standin-<user>&expires_in=5183999,
//                                       the address the window hands to LoginToFacebook; with
//                                       cancel=1 to <redirect_uri>?error=access_denied&...
//   /connect/login_success.html         a plain page (the window reads its address)
//   /logout.php?next=..                 a page that moves on to next
//   /dialog/feed?...&redirect_uri=..    a share form; posting it moves on to <redirect_uri>?post_id=..
//   graph /me?fields=..&access_token=.. JSON {"id","name","email"}; 400 with a JSON error for a token
//                                       not made here
//   graph /<id>/picture                 a small PNG
using System;
using System.Linq;
using System.Text;

namespace WebStandIn
{
    internal class FacebookSite : ISiteGroup
    {
        private const string DialogHost = "www.facebook.com";
        private const string GraphHost = "graph.facebook.com";
        private const string TokenPrefix = "standin-";
        private const string TokenLifetime = "5183999";

        private int _postCount;

        public bool ServesHost(string host)
        {
            return host == DialogHost || host == "facebook.com" || host == GraphHost;
        }

        public StandInResponse Handle(StandInRequest request)
        {
            if (request.Host == GraphHost)
            {
                return Graph(request);
            }
            switch (request.Path)
            {
                case "/dialog/oauth":
                    return SignIn(request);
                case "/connect/login_success.html":
                    return Page("Success", "<p>SUCCESS</p>");
                case "/logout.php":
                    return MoveOn("Signed out", request.Param("next") ?? "http://" + DialogHost + "/");
                case "/dialog/feed":
                    return Share(request);
                default:
                    return StandInResponse.NotFound(request.Path);
            }
        }

        private StandInResponse SignIn(StandInRequest request)
        {
            var redirectUri = request.Param("redirect_uri") ?? "http://" + DialogHost + "/connect/login_success.html";
            if (request.Param("cancel") != null)
            {
                return MoveOn("Cancelled", redirectUri + "?error_reason=user_denied&error=access_denied&error_description=Permissions+error.");
            }
            var user = request.Param("user");
            if (!IsUser(user))
            {
                return Page("Log in", Form("/dialog/oauth", request, "user", "Log in as (user name)") +
                                      "<p><a href=\"" + Catalogue.Html(Query("/dialog/oauth", request, "cancel", "1")) + "\">Cancel</a></p>");
            }
            return MoveOn("Logged in", redirectUri + "#access_token=" + TokenPrefix + user + "&expires_in=" + TokenLifetime);
        }

        private StandInResponse Share(StandInRequest request)
        {
            var redirectUri = request.Param("redirect_uri") ?? "http://" + DialogHost + "/connect/login_success.html";
            if (request.Method != "POST")
            {
                var preview = "<p>" + Catalogue.Html(request.Param("name") ?? "") + "<br/>" + Catalogue.Html(request.Param("link") ?? "") + "</p>";
                return Page("Share", preview + Form("/dialog/feed", request, "message", "Say something about this"));
            }
            _postCount++;
            return MoveOn("Shared", redirectUri + "?post_id=" + _postCount + "#_=_");
        }

        private static StandInResponse Graph(StandInRequest request)
        {
            var segments = request.Segments;
            if (request.Path == "/me")
            {
                var token = request.Param("access_token") ?? "";
                var user = token.StartsWith(TokenPrefix) ? token.Substring(TokenPrefix.Length) : null;
                if (!IsUser(user))
                {
                    var error = StandInResponse.Json("{\"error\":{\"message\":\"Invalid OAuth access token.\",\"type\":\"OAuthException\",\"code\":190}}");
                    error.Status = 400;
                    return error;
                }
                return StandInResponse.Json("{\"id\":" + Catalogue.Json(UserId(user)) + ",\"name\":" + Catalogue.Json(char.ToUpperInvariant(user[0]) + user.Substring(1) + " Tester") +
                                            ",\"email\":" + Catalogue.Json(user + "@mail.example") + "}");
            }
            if (segments.Length == 2 && segments[1] == "picture")
            {
                return MediaFiles.Cover("facebook/" + segments[0]);
            }
            return StandInResponse.NotFound(request.Path);
        }

        // a stable number: 1000 followed by the FNV-1a hash of the user
        private static string UserId(string user)
        {
            var hash = 2166136261;
            foreach (var c in user)
            {
                hash = (hash ^ c) * 16777619;
            }
            return "1000" + hash.ToString("D10");
        }

        private static bool IsUser(string user)
        {
            return !string.IsNullOrEmpty(user) && user.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_');
        }

        // a form that repeats the dialog's parameters and adds one text field
        internal static string Form(string action, StandInRequest request, string field, string label)
        {
            var html = new StringBuilder();
            html.Append("<form method=\"").Append(action == "/dialog/feed" ? "post" : "get").Append("\" action=\"").Append(action).Append("\">\n");
            foreach (var parameter in request.Parameters.Where(p => p.Key != field))
            {
                html.Append("<input type=\"hidden\" name=\"").Append(Catalogue.Html(parameter.Key)).Append("\" value=\"").Append(Catalogue.Html(parameter.Value[0])).Append("\"/>\n");
            }
            html.Append("<label>").Append(Catalogue.Html(label)).Append(" <input type=\"text\" name=\"").Append(field).Append("\"/></label>\n");
            html.Append("<input type=\"submit\" value=\"Continue\"/>\n</form>\n");
            return html.ToString();
        }

        private static string Query(string path, StandInRequest request, string name, string value)
        {
            return path + "?" + string.Join("&", request.Parameters.Select(p => Catalogue.Url(p.Key) + "=" + Catalogue.Url(p.Value[0])).Concat(new[] { name + "=" + value }));
        }

        internal static StandInResponse MoveOn(string title, string url)
        {
            var link = Catalogue.Html(url);
            return Page(title, "<p><a id=\"continue\" href=\"" + link + "\">Continue</a></p>", "<meta http-equiv=\"refresh\" content=\"0;url=" + link + "\"/>");
        }

        internal static StandInResponse Page(string title, string body, string head = "")
        {
            return StandInResponse.Html("<!DOCTYPE html>\n<html><head><title>" + Catalogue.Html(title) + "</title>" + head + "</head><body>\n<h1>" +
                                        Catalogue.Html(title) + "</h1>\n" + body + "</body></html>\n");
        }
    }
}
