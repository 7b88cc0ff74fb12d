// Stand-in for the music stores' web sites and the exchange-rate RSS feed: the Beatport hosts
// (www.beatport.example plus its sample and image hosts), scraped by TrackDatasourceBeatport with
// the XPaths of its entry in 001_Core/Configs/TrackDatasourceConfigs.xml. Served: genre listings
// between two dates, genre top-100 charts, search, track JSON (for BPM), track and release pages,
// previews, covers and cart URLs. Prices are in the currency of the "currency" cookie (a fixed
// cookie of the config), else in US dollars.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WebStandIn
{
    internal class BeatportSite : ISiteGroup
    {
        private const string Domain = "www.beatport.example";
        private const string SampleHost = "geo-samples.beatport.example";
        private const string ImageHost = "geo-media.beatport.example";

        private readonly Catalogue _catalogue;
        private readonly StoreDefinition _store;

        public BeatportSite(Catalogue catalogue)
        {
            _catalogue = catalogue;
            _store = catalogue.Stores["beatport"];
        }

        public bool ServesHost(string host)
        {
            return host == Domain || host == "beatport.example" || host == SampleHost || host == ImageHost;
        }

        public StandInResponse Handle(StandInRequest request)
        {
            var segments = request.Segments;
            if (request.Host == SampleHost)
            {
                // /track/<track id>.LOFI.mp3
                var sample = segments.Length == 2 ? _catalogue.FindTrack(segments[1].Split('.')[0]) : null;
                return sample != null ? MediaFiles.Preview(sample) : StandInResponse.NotFound(request.Path);
            }
            if (request.Host == ImageHost)
            {
                return MediaFiles.Cover("beatport" + request.Path);
            }
            var currency = _catalogue.CurrencyOrDefault(request.Cookie("currency"), _store);
            var page = request.PageParam("page");
            if (segments.Length == 3 && segments[0] == "genre")
            {
                var genre = _store.GenreBySlug(segments[1]);
                if (genre == null)
                {
                    return StandInResponse.NotFound(request.Path);
                }
                var inGenre = _store.Tracks.Where(t => _store.InGenre(t, genre)).ToList();
                if (segments[2] == "tracks")
                {
                    var from = Catalogue.ParseDate(request.Param("start-date"), "yyyy-MM-dd");
                    var to = Catalogue.ParseDate(request.Param("end-date"), "yyyy-MM-dd") ?? DateTime.Today;
                    var tracks = inGenre.Where(t => Catalogue.InRange(t.Release.ReleaseDate, from, to)).ToList();
                    return Listing(genre.Name + " tracks", tracks, page, currency, request);
                }
                if (segments[2] == "top-100")
                {
                    var tracks = inGenre.Where(t => t.IsReleased).OrderByDescending(t => t.Plays).Take(100).ToList();
                    return Listing(genre.Name + " top 100", tracks, page, currency, request);
                }
            }
            if (request.Path == "/search/tracks")
            {
                var query = request.Param("q") ?? "";
                return Listing("Search results for " + query, _store.Tracks.Where(t => t.Matches(new[] { query })).ToList(), page, currency, request);
            }
            if (segments.Length == 3 && segments[0] == "api" && segments[1] == "tracks")
            {
                var track = _catalogue.FindTrack(segments[2]);
                // Every track reports the key "A min" and the length "6:30" here, whatever the
                // track. Only the id, BPM and sample URL come from the catalogue, whereas a real
                // store reports each track's own key and length.
                return track != null
                    ? StandInResponse.Json("{\"id\":" + track.Id + ",\"bpm\":" + track.Bpm + ",\"key\":\"A min\",\"length\":\"6:30\",\"sample_url\":" + Catalogue.Json(SampleUrl(track)) + "}")
                    : StandInResponse.NotFound(request.Path);
            }
            if (segments.Length == 3 && (segments[0] == "track" || segments[0] == "release"))
            {
                var track = segments[0] == "track" ? _catalogue.FindTrack(segments[2]) : null;
                var release = track != null ? track.Release : _catalogue.FindRelease(segments[2]);
                if (release == null)
                {
                    return StandInResponse.NotFound(request.Path);
                }
                return Listing(track != null ? track.FullTitle : release.Title, track != null ? new List<CatalogueTrack> { track } : release.Tracks, 1, currency, request);
            }
            if (segments.Length > 0 && segments[0] == "cart")
            {
                // Any path under /cart answers with status ok and echoes the path back. No cart is
                // kept and nothing is added or checked, unlike a real store's cart.
                return StandInResponse.Json("{\"status\":\"ok\",\"request\":" + Catalogue.Json(request.Path) + "}");
            }
            return StandInResponse.NotFound(request.Path);
        }

        /// <summary>
        /// Rows as ul.track-list/li.track-row; a later page is announced by an a.next link that
        /// repeats the query with the next page number. A page past the last has an empty list.
        /// </summary>
        private StandInResponse Listing(string heading, List<CatalogueTrack> tracks, int page, string currency, StandInRequest request)
        {
            bool more;
            var html = new StringBuilder();
            html.Append("<!DOCTYPE html>\n<html><head><title>").Append(Catalogue.Html(heading)).Append("</title></head><body>\n<h1>").Append(Catalogue.Html(heading)).Append("</h1>\n");
            html.Append("<ul class=\"track-list\">\n");
            foreach (var track in Catalogue.Page(tracks, page, _store.PageSize, out more))
            {
                var release = track.Release;
                var price = _catalogue.StorePrice(_store, track.Mp3, currency);
                html.Append("<li class=\"track-row\" data-track-id=\"").Append(track.Id).Append("\">\n");
                html.Append(" <a class=\"artwork-link\" href=\"/release/").Append(Catalogue.Slug(release.Title)).Append('/').Append(release.Id).Append("\"><img class=\"artwork\" data-src=\"http://")
                    .Append(ImageHost).Append("/image/").Append(release.Id).Append(".png\" src=\"/static/blank.png\" alt=\"\"/></a>\n");
                html.Append(" <button class=\"play\" data-preview=\"").Append(SampleUrl(track)).Append("\">Play</button>\n");
                html.Append(" <p class=\"title\"><a href=\"/track/").Append(Catalogue.Slug(track.Title)).Append('/').Append(track.Id).Append("\"><span class=\"name\">")
                    .Append(Catalogue.Html(track.Title)).Append("</span> <span class=\"mix\">").Append(Catalogue.Html(track.Mix)).Append("</span></a></p>\n");
                html.Append(" <p class=\"artists\">").Append(Links("artist", SplitArtists(track.Artist))).Append("</p>\n");
                html.Append(" <p class=\"remixers\">").Append(Links("artist", SplitArtists(track.Remixer))).Append("</p>\n");
                html.Append(" <p class=\"label\">").Append(Links("label", new[] { release.Label })).Append("</p>\n");
                html.Append(" <p class=\"genre\">").Append(string.Join(" ", _store.GenresOf(track).Select(g => "<a href=\"/genre/" + g.Slug + "/tracks\">" + Catalogue.Html(g.Name) + "</a>"))).Append("</p>\n");
                html.Append(" <p class=\"released\">").Append(release.ReleaseDate.ToString("yyyy-MM-dd")).Append("</p>\n");
                html.Append(" <p class=\"release\"><a href=\"/release/").Append(Catalogue.Slug(release.Title)).Append('/').Append(release.Id).Append("\">").Append(Catalogue.Html(release.Title)).Append("</a></p>\n");
                html.Append(" <span class=\"price\">").Append(Catalogue.HtmlPrice(price, currency)).Append("</span>\n</li>\n");
            }
            html.Append("</ul>\n");
            if (more)
            {
                var query = string.Join("&", request.Parameters.Where(p => p.Key != "page").SelectMany(p => p.Value.Select(v => Catalogue.Url(p.Key) + "=" + Catalogue.Url(v))));
                var href = request.Path + "?" + (query.Length > 0 ? query + "&" : "") + "page=" + (page + 1);
                html.Append("<div class=\"pager\"><a class=\"next\" href=\"").Append(Catalogue.Html(href)).Append("\">Next</a></div>\n");
            }
            html.Append("</body></html>\n");
            return StandInResponse.Html(html.ToString());
        }

        private static string SampleUrl(CatalogueTrack track)
        {
            return "http://" + SampleHost + "/track/" + track.Id + ".LOFI.mp3";
        }

        /// <summary>This store lists "A feat. B" and "A &amp; B" as separate artists.</summary>
        private static IEnumerable<string> SplitArtists(string artists)
        {
            return artists.Split(new[] { " feat. ", " & " }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string Links(string kind, IEnumerable<string> names)
        {
            return string.Join(" ", names.Select(n => "<a href=\"/" + kind + "/" + Catalogue.Slug(n) + "\">" + Catalogue.Html(n) + "</a>"));
        }
    }
}
