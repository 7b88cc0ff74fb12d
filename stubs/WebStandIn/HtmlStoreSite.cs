// Stand-in for the music stores' web sites and the exchange-rate RSS feed: html-store.example, a
// store of our own scraped by TrackDatasourceHtml with the XPaths of its entry in
// 001_Core/Configs/TrackDatasourceConfigs.xml. Served: one listing for several genres since a date
// (pre-orders included), search, track pages (the cover and a fresh preview link, read by the
// FETCH: cover and the delayed preview scrape), previews, covers and basket URLs. Pages are
// numbered in the path (/page/N). On a various-artists release the row's artist cell says
// "Various Artists" and the title cell reads "Artist - Title".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WebStandIn
{
    internal class HtmlStoreSite : ISiteGroup
    {
        private const string Domain = "html-store.example";

        private readonly Catalogue _catalogue;
        private readonly StoreDefinition _store;

        public HtmlStoreSite(Catalogue catalogue)
        {
            _catalogue = catalogue;
            _store = catalogue.Stores["html-store"];
        }

        public bool ServesHost(string host)
        {
            return host == Domain || host == "www." + Domain;
        }

        public StandInResponse Handle(StandInRequest request)
        {
            var segments = request.Segments;
            var first = segments.Length > 0 ? segments[0] : "";
            var page = segments.Length == 3 && segments[1] == "page" ? Catalogue.PageNumber(segments[2]) : 1;
            if (first == "latest")
            {
                var slugs = (request.Param("genres") ?? "").Split(',');
                var genres = _store.Genres.Where(g => slugs.Contains(g.Slug)).ToList();
                var from = Catalogue.ParseDate(request.Param("from"), "yyyy-MM-dd");
                var tracks = _store.Tracks.Where(t => genres.Any(g => _store.InGenre(t, g)) && Catalogue.InRange(t.Release.ReleaseDate, from, null)).ToList();
                return Listing("Latest releases", tracks, page);
            }
            if (first == "search")
            {
                var query = request.Param("q") ?? "";
                return Listing("Search: " + query, _store.Tracks.Where(t => t.Matches(new[] { query })).ToList(), page);
            }
            if (segments.Length == 2 && first == "track")
            {
                var track = _catalogue.FindTrack(segments[1]);
                return track != null && _store.Tracks.Contains(track) ? TrackPage(track) : StandInResponse.NotFound(request.Path);
            }
            if (segments.Length == 3 && first == "media" && segments[1] == "preview")
            {
                var track = _catalogue.FindTrack(segments[2].Replace(".mp3", ""));
                return track != null ? MediaFiles.Preview(track) : StandInResponse.NotFound(request.Path);
            }
            if (segments.Length == 2 && first == "covers")
            {
                return MediaFiles.Cover("html-store" + segments[1]);
            }
            if (first == "basket")
            {
                return segments.Length > 1
                    ? StandInResponse.Json("{\"status\":\"ok\",\"catno\":" + Catalogue.Json(request.Param("catno")) + ",\"format\":" + Catalogue.Json(request.Param("format")) + "}")
                    : StandInResponse.Html("<html><body><h1>Basket</h1></body></html>");
            }
            return StandInResponse.NotFound(request.Path);
        }

        /// <summary>Rows as table#tracks/tr.item; the parser works out page N+1 from the URL itself.</summary>
        private StandInResponse Listing(string heading, List<CatalogueTrack> tracks, int page)
        {
            bool more;
            var html = new StringBuilder();
            html.Append("<!DOCTYPE html>\n<html><head><title>").Append(Catalogue.Html(heading)).Append("</title></head><body>\n<h1>").Append(Catalogue.Html(heading)).Append("</h1>\n");
            html.Append("<table id=\"tracks\">\n<tr class=\"head\"><th>Title</th><th>Artist</th><th>Remixer</th><th>Release</th><th>Label</th><th>Genre</th><th>Date</th><th>Cat. no</th><th>BPM</th><th>Price</th><th></th></tr>\n");
            foreach (var track in Catalogue.Page(tracks, page, _store.PageSize, out more))
            {
                var release = track.Release;
                html.Append("<tr class=\"item\" data-id=\"").Append(track.Id).Append("\">");
                html.Append("<td class=\"title\"><a href=\"/track/").Append(track.Id).Append("\">").Append(Catalogue.Html(release.Compilation ? track.Artist + " - " + track.Title : track.Title))
                    .Append("</a> <em>(").Append(Catalogue.Html(track.Mix)).Append(")</em></td>");
                html.Append("<td class=\"artist\">").Append(Catalogue.Html(release.Compilation ? "Various Artists" : track.Artist)).Append("</td>");
                html.Append("<td class=\"remixer\">").Append(Catalogue.Html(track.Remixer)).Append("</td>");
                html.Append("<td class=\"release\"><a href=\"/release/").Append(release.Id).Append("\">").Append(Catalogue.Html(release.Title)).Append("</a></td>");
                html.Append("<td class=\"label\">").Append(Catalogue.Html(release.Label)).Append("</td>");
                html.Append("<td class=\"genre\">").Append(Catalogue.Html(string.Join(", ", _store.GenresOf(track).Select(g => g.Name)))).Append("</td>");
                html.Append("<td class=\"date\">").Append(release.ReleaseDate.ToString("dd.MM.yyyy")).Append("</td>");
                html.Append("<td class=\"catno\">").Append(Catalogue.Html(release.CatalogueNumber)).Append("</td>");
                html.Append("<td class=\"bpm\">").Append(track.Bpm).Append("</td>");
                html.Append("<td class=\"price\">").Append(Catalogue.HtmlPrice(_catalogue.StorePrice(_store, track.Mp3, _store.Currency), _store.Currency)).Append("</td>");
                html.Append("<td class=\"play\"><a href=\"").Append(PreviewPath(track)).Append("\">play</a></td></tr>\n");
            }
            html.Append("</table>\n");
            if (more)
            {
                html.Append("<p class=\"more\">More on page ").Append(page + 1).Append("</p>\n");
            }
            html.Append("</body></html>\n");
            return StandInResponse.Html(html.ToString());
        }

        private StandInResponse TrackPage(CatalogueTrack track)
        {
            return StandInResponse.Html("<!DOCTYPE html>\n<html><head><title>" + Catalogue.Html(track.FullTitle) + "</title></head><body>\n<h1>" + Catalogue.Html(track.FullTitle) + "</h1>\n"
                + "<img id=\"cover\" src=\"/covers/" + track.Release.Id + ".png\" alt=\"\"/>\n"
                + "<div id=\"player\" data-preview-url=\"http://" + Domain + PreviewPath(track) + "\"></div>\n"
                + "<p class=\"artist\">" + Catalogue.Html(track.Artist) + "</p>\n</body></html>\n");
        }

        /// <summary>Preview links carry an expiry stamp, renewed on every page; the stand-in does not enforce it.</summary>
        private static string PreviewPath(CatalogueTrack track)
        {
            return "/media/preview/" + track.Id + ".mp3?expires=" + (DateTime.UtcNow.AddHours(1) - new DateTime(1970, 1, 1)).Ticks / TimeSpan.TicksPerSecond;
        }
    }
}
