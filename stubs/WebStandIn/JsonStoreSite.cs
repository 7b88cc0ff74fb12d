// Stand-in for the music stores' web sites and the exchange-rate RSS feed: json-store.example, a
// store of our own read by TrackDatasourceJson with the JSON paths of its entry in
// 001_Core/Configs/TrackDatasourceConfigs.xml. Served (GET, or POST with the same parameters as a
// form): tracks per genre id between two dates, search by title/artist/label, genre charts, track
// pages, previews, covers and cart URLs. Each answer is {"meta":..,"next":url-or-null,"results":[..]};
// search results also hold "type":"release" items, which the config skips by a stop marker.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WebStandIn
{
    internal class JsonStoreSite : ISiteGroup
    {
        private const string Domain = "json-store.example";

        private readonly Catalogue _catalogue;
        private readonly StoreDefinition _store;

        public JsonStoreSite(Catalogue catalogue)
        {
            _catalogue = catalogue;
            _store = catalogue.Stores["json-store"];
        }

        public bool ServesHost(string host)
        {
            return host == Domain || host == "www." + Domain;
        }

        public StandInResponse Handle(StandInRequest request)
        {
            var segments = request.Segments;
            if (request.Path == "/api/v1/tracks" || request.Path == "/api/v1/charts")
            {
                var genre = _store.GenreBySlug(request.Param("genre_id") ?? "");
                if (genre == null)
                {
                    return StandInResponse.NotFound("genre_id " + request.Param("genre_id"));
                }
                var tracks = _store.Tracks.Where(t => _store.InGenre(t, genre)).ToList();
                if (request.Path == "/api/v1/charts")
                {
                    tracks = tracks.Where(t => t.IsReleased).OrderByDescending(t => t.Plays).ToList();
                }
                else
                {
                    var from = Catalogue.ParseDate(request.Param("released_from"), "yyyy-MM-dd");
                    var to = Catalogue.ParseDate(request.Param("released_to"), "yyyy-MM-dd") ?? DateTime.Today;
                    tracks = tracks.Where(t => Catalogue.InRange(t.Release.ReleaseDate, from, to)).ToList();
                }
                return Answer(request, tracks.Select(TrackItem).ToList());
            }
            if (request.Path == "/api/v1/search")
            {
                var terms = new[] { request.Param("q"), request.Param("title"), request.Param("artist"), request.Param("label") };
                var tracks = _store.Tracks.Where(t => t.Matches(terms)).ToList();
                var items = tracks.Select(t => t.Release).Distinct().Select(ReleaseItem).ToList();
                items.AddRange(tracks.Select(TrackItem));
                return Answer(request, items);
            }
            if (segments.Length == 3 && segments[0] == "track")
            {
                var track = _catalogue.FindTrack(segments[2]);
                return track != null
                    ? StandInResponse.Html("<!DOCTYPE html>\n<html><head><title>" + Catalogue.Html(track.FullTitle) + "</title></head><body><h1>" + Catalogue.Html(track.FullTitle) + "</h1><p>"
                        + Catalogue.Html(track.Artist) + "</p></body></html>\n")
                    : StandInResponse.NotFound(request.Path);
            }
            if (segments.Length == 2 && segments[0] == "preview")
            {
                var track = _catalogue.FindTrack(segments[1].Replace(".mp3", ""));
                return track != null ? MediaFiles.Preview(track) : StandInResponse.NotFound(request.Path);
            }
            if (segments.Length == 2 && segments[0] == "img")
            {
                return MediaFiles.Cover("json-store" + segments[1]);
            }
            if (segments.Length > 0 && segments[0] == "cart")
            {
                return StandInResponse.Json("{\"status\":\"ok\",\"request\":" + Catalogue.Json(request.Path) + "}");
            }
            return StandInResponse.NotFound(request.Path);
        }

        private StandInResponse Answer(StandInRequest request, List<string> items)
        {
            bool more;
            var page = request.PageParam("page");
            var pageItems = Catalogue.Page(items, page, _store.PageSize, out more);
            string next = null;
            if (more)
            {
                var query = string.Join("&", request.Parameters.Where(p => p.Key != "page").SelectMany(p => p.Value.Select(v => Catalogue.Url(p.Key) + "=" + Catalogue.Url(v))));
                next = "http://" + Domain + request.Path + "?" + (query.Length > 0 ? query + "&" : "") + "page=" + (page + 1);
            }
            var json = new StringBuilder();
            json.Append("{\"meta\":{\"page\":").Append(page).Append(",\"per_page\":").Append(_store.PageSize).Append(",\"count\":").Append(items.Count).Append("},\n");
            json.Append("\"next\":").Append(Catalogue.Json(next)).Append(",\n\"results\":[");
            json.Append(string.Join(",\n", pageItems));
            return StandInResponse.Json(json.Append("]}\n").ToString());
        }

        private string TrackItem(CatalogueTrack track)
        {
            var release = track.Release;
            return "{\"type\":\"track\",\"id\":" + track.Id + ",\"title\":" + Catalogue.Json(track.Title) + ",\"mix_name\":" + Catalogue.Json(track.Mix)
                + ",\"artists\":" + Catalogue.Json(track.Artist) + ",\"remixers\":" + Catalogue.Json(track.Remixer)
                + ",\"label\":{\"id\":" + Math.Abs(release.Label.GetHashCode() % 10000) + ",\"name\":" + Catalogue.Json(release.Label) + "}"
                + ",\"release\":{\"id\":" + release.Id + ",\"title\":" + Catalogue.Json(release.Title) + ",\"image\":{\"uri\":" + Catalogue.Json("http://" + Domain + "/img/" + release.Id + ".png") + "}}"
                + ",\"genres\":" + Catalogue.Json(string.Join(",", _store.GenresOf(track).Select(g => g.Name)))
                + ",\"publish_date\":" + Catalogue.Json(release.ReleaseDate.ToString("yyyy-MM-dd")) + ",\"bpm\":" + track.Bpm
                + ",\"catalog_number\":" + Catalogue.Json(release.CatalogueNumber)
                + ",\"price\":" + Catalogue.Json(Catalogue.Money(_catalogue.StorePrice(_store, track.Mp3, _store.Currency))) + ",\"currency\":" + Catalogue.Json(_store.Currency)
                + ",\"preview\":{\"mp3\":" + Catalogue.Json("http://" + Domain + "/preview/" + track.Id + ".mp3") + "}"
                + ",\"url\":" + Catalogue.Json("/track/" + Catalogue.Slug(track.Title) + "/" + track.Id) + "}";
        }

        private static string ReleaseItem(CatalogueRelease release)
        {
            return "{\"type\":\"release\",\"id\":" + release.Id + ",\"title\":" + Catalogue.Json(release.Title) + ",\"catalog_number\":" + Catalogue.Json(release.CatalogueNumber) + "}";
        }
    }
}
