// Stand-in for the music stores' web sites and the exchange-rate RSS feed: the TrackItDown hosts,
// whose URLs and markup are fixed in TrackDatasourceTrackItDown.cs. Served: genre listings, keyword
// search, genre charts (the code asks for these two over https), the session currency switch,
// basket URLs, track pages, covers and the preview host.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WebStandIn
{
    /// <summary>
    /// Answers the TrackItDown and preview hosts with pages built from the catalogue's
    /// "trackitdown" store, pricing each row in the currency held in the tid_currency cookie, which
    /// the change-currency path sets.
    /// </summary>
    internal class TrackItDownSite : ISiteGroup
    {
        private const string CurrencyCookie = "tid_currency";

        private readonly Catalogue _catalogue;
        private readonly StoreDefinition _store;

        public TrackItDownSite(Catalogue catalogue)
        {
            _catalogue = catalogue;
            _store = catalogue.Stores["trackitdown"];
        }

        public bool ServesHost(string host)
        {
            return host == "www.trackitdown.net" || host == "trackitdown.net" || host == "preview-eu.trackitdown.net";
        }

        public StandInResponse Handle(StandInRequest request)
        {
            var segments = request.Segments;
            if (request.Host == "preview-eu.trackitdown.net")
            {
                // /preview/<track id>.mp3
                var previewTrack = segments.Length == 2 && segments[0] == "preview" ? _catalogue.FindTrack(segments[1].Replace(".mp3", "")) : null;
                return previewTrack != null ? MediaFiles.Preview(previewTrack) : StandInResponse.NotFound(request.Path);
            }
            var currency = _catalogue.CurrencyOrDefault(request.Cookie(CurrencyCookie), _store);
            var page = request.PageParam("page");
            if (segments.Length == 3 && segments[0] == "genre" && segments[2] == "new_releases.html")
            {
                var genre = _store.GenreBySlug(segments[1]);
                if (genre == null)
                {
                    return StandInResponse.NotFound(request.Path);
                }
                var tracks = _store.Tracks.Where(t => t.IsReleased && _store.InGenre(t, genre)).ToList();
                return Listing(genre.Name + " new releases", tracks, page, currency, genre, "/genre/" + genre.Slug + "/new_releases.html?page=");
            }
            if (request.Path == "/search/keyword")
            {
                var query = request.Param("q") ?? "";
                var tracks = _store.Tracks.Where(t => t.IsReleased && t.Matches(new[] { query })).ToList();
                return Listing("Search: " + query, tracks, page, currency, null, "/search/keyword?q=" + Catalogue.Url(query) + "&page=");
            }
            if (request.Path == "/chart/tracks")
            {
                var genre = _store.GenreBySlug(request.Param("genreName") ?? "");
                if (genre == null)
                {
                    return StandInResponse.NotFound(request.Path);
                }
                var tracks = _store.Tracks.Where(t => t.IsReleased && _store.InGenre(t, genre)).OrderByDescending(t => t.Plays).ToList();
                return Listing(genre.Name + " top 100", tracks, page, currency, genre, "/chart/tracks?genreName=" + genre.Slug + "&tagFilter=&page=");
            }
            if (request.Path == "/basket/change_currency")
            {
                var wanted = _catalogue.CurrencyOrDefault(request.Param("currency"), _store);
                var response = StandInResponse.Json("{\"currency\":" + Catalogue.Json(wanted) + "}");
                response.SetCookies.Add(CurrencyCookie + "=" + wanted + "; path=/");
                return response;
            }
            // Adding to the basket only echoes the id and format back; nothing is stored, so the
            // basket page shows just the currency.
            if (segments.Length == 3 && segments[0] == "basket" && segments[1] == "add")
            {
                return StandInResponse.Json("{\"status\":\"ok\",\"added\":" + Catalogue.Json(segments[2].Replace(".json", "")) + ",\"format\":" + Catalogue.Json(request.Param("format")) + "}");
            }
            if (segments.Length == 1 && segments[0] == "basket")
            {
                return StandInResponse.Html("<html><body><h1>Your basket</h1><p>Currency " + currency + "</p></body></html>");
            }
            if (segments.Length > 1 && segments[0] == "track")
            {
                var track = _catalogue.FindTrack(segments[segments.Length - 1].Replace(".html", ""));
                return track != null ? TrackPage(track, currency) : StandInResponse.NotFound(request.Path);
            }
            if (segments.Length == 3 && segments[0] == "images" && segments[1] == "covers")
            {
                return MediaFiles.Cover("trackitdown" + segments[2]);
            }
            return StandInResponse.NotFound(request.Path);
        }

        /// <summary>
        /// One page of rows in the markup TrackDatasourceTrackItDown.ExtractTrackDataFromResponse
        /// reads; a later page is announced by an a.next link. A page past the last has no rows.
        /// </summary>
        private StandInResponse Listing(string heading, List<CatalogueTrack> tracks, int page, string currency, StoreGenre genre, string nextPageHref)
        {
            bool more;
            var html = new StringBuilder();
            html.Append("<!DOCTYPE html>\n<html><head><title>").Append(Catalogue.Html(heading)).Append("</title></head><body>\n");
            html.Append("<h1>").Append(Catalogue.Html(heading)).Append("</h1>\n<div class=\"trackList tracks\">\n");
            var odd = true;
            foreach (var track in Catalogue.Page(tracks, page, _store.PageSize, out more))
            {
                var rowGenre = genre ?? _store.GenresOf(track).FirstOrDefault();
                var release = track.Release;
                html.Append("<div class=\"track ").Append(odd ? "odd" : "even").Append("\" data-track-id=\"").Append(track.Id).Append("\">\n");
                html.Append(" <div class=\"heading\">");
                html.Append("<a href=\"").Append(TrackPath(track)).Append("\"><strong>").Append(Catalogue.Html(track.Title + " - " + track.Mix)).Append("</strong></a> ");
                html.Append("<a class=\"play\" data-preview-id=\"").Append(track.Id).Append("\" href=\"#play\">Play</a></div>\n");
                html.Append(" <div class=\"body\">\n  <a href=\"/release/").Append(release.Id).Append(".html\"><img class=\"cover\" src=\"http://www.trackitdown.net/images/covers/")
                    .Append(release.Id).Append(".png\" data-image-id=\"").Append(release.Id).Append("\" alt=\"\"/></a>\n");
                html.Append("  <div class=\"details\">\n   <a href=\"/artist/").Append(Catalogue.Slug(track.Artist)).Append(".html\">").Append(Catalogue.Html(track.Artist)).Append("</a>\n");
                if (track.Remixer.Length > 0)
                {
                    html.Append("   <span>Remixer: <a class=\"remixerName\" href=\"/artist/").Append(Catalogue.Slug(track.Remixer)).Append(".html\">").Append(Catalogue.Html(track.Remixer)).Append("</a></span>\n");
                }
                html.Append("   <span>Label: <a class=\"labelName\" href=\"/label/").Append(Catalogue.Slug(release.Label)).Append(".html\">").Append(Catalogue.Html(release.Label)).Append("</a></span>\n");
                if (rowGenre != null)
                {
                    html.Append("   <span>Genre: <a class=\"genreName\" href=\"/genre/").Append(rowGenre.Slug).Append("/new_releases.html\">").Append(Catalogue.Html(rowGenre.Name)).Append("</a></span>\n");
                }
                html.Append("   <span>Release Date: ").Append(release.ReleaseDate.ToString("yyyy-MM-dd")).Append("</span>\n");
                html.Append("   <span>Cat. no: ").Append(Catalogue.Html(release.CatalogueNumber)).Append("</span>\n  </div>\n");
                html.Append("  <table class=\"tracklistFileFormats\">\n");
                html.Append("   <tr><td class=\"formatType\">MP3 320kbs</td><td class=\"formatPrice\">").Append(Catalogue.HtmlPrice(_catalogue.StorePrice(_store, track.Mp3, currency), currency)).Append("</td></tr>\n");
                html.Append("   <tr><td class=\"formatType\">WAV</td><td class=\"formatPrice\">").Append(Catalogue.HtmlPrice(_catalogue.StorePrice(_store, track.Wav, currency), currency)).Append("</td></tr>\n");
                html.Append("  </table>\n </div>\n</div>\n");
                odd = !odd;
            }
            html.Append("</div>\n");
            if (more)
            {
                html.Append("<p class=\"pagination\"><a class=\"next\" href=\"").Append(Catalogue.Html(nextPageHref + (page + 1))).Append("\">Next</a></p>\n");
            }
            html.Append("</body></html>\n");
            return StandInResponse.Html(html.ToString());
        }

        private StandInResponse TrackPage(CatalogueTrack track, string currency)
        {
            return StandInResponse.Html("<!DOCTYPE html>\n<html><head><title>" + Catalogue.Html(track.FullTitle) + "</title></head><body>\n<h1>" + Catalogue.Html(track.Title + " - " + track.Mix)
                + "</h1>\n<p class=\"artist\">" + Catalogue.Html(track.Artist) + "</p>\n<p class=\"label\">" + Catalogue.Html(track.Release.Label) + "</p>\n<p class=\"price\">"
                + Catalogue.HtmlPrice(_catalogue.StorePrice(_store, track.Mp3, currency), currency) + "</p>\n</body></html>\n");
        }

        private static string TrackPath(CatalogueTrack track)
        {
            return "/track/" + Catalogue.Slug(track.Artist) + "/" + Catalogue.Slug(track.Title) + "/" + Catalogue.Slug(track.Mix) + "/" + track.Id + ".html";
        }
    }
}
