// Stand-in for the music stores' web sites and the exchange-rate RSS feed: the WhatPeoplePlay host.
// Pages list releases in the markup TrackDatasourceWhatPeoplePlay reads (div.listItem rows, paged
// as .../page/N); each release's tracks come from the release-list JSON endpoint, which the code
// asks for over https. Served: genre listings, genre charts, search (POSTed "search" values, and
// /search/tunes/<term>/datum/desc/<page> for later pages), release pages, previews, covers, cart.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WebStandIn
{
    /// <summary>
    /// Answers the WhatPeoplePlay hosts with release listings, release-list JSON, previews and
    /// covers built from the catalogue's "whatpeopleplay" store.
    /// </summary>
    internal class WhatPeoplePlaySite : ISiteGroup
    {
        private readonly Catalogue _catalogue;
        private readonly StoreDefinition _store;

        public WhatPeoplePlaySite(Catalogue catalogue)
        {
            _catalogue = catalogue;
            _store = catalogue.Stores["whatpeopleplay"];
        }

        public bool ServesHost(string host)
        {
            return host == "www.whatpeopleplay.com" || host == "whatpeopleplay.com";
        }

        public StandInResponse Handle(StandInRequest request)
        {
            var segments = request.Segments;
            var first = segments.Length > 0 ? segments[0] : "";
            if ((first == "genre" || first == "charts") && (segments.Length == 2 || (segments.Length == 4 && segments[2] == "page")))
            {
                var genre = _store.GenreBySlug(segments[1]);
                if (genre == null)
                {
                    return StandInResponse.NotFound(request.Path);
                }
                var releases = _store.Releases.Where(r => r.ReleaseDate <= System.DateTime.Today && r.Tracks.Any(t => _store.InGenre(t, genre))).ToList();
                if (first == "charts")
                {
                    releases = releases.OrderByDescending(r => r.Tracks.Sum(t => t.Plays)).ToList();
                }
                return Listing(genre.Name, releases, segments.Length == 4 ? Catalogue.PageNumber(segments[3]) : 1);
            }
            if (first == "search")
            {
                // Page 1 is POSTed to /search; later pages go to /search/tunes/<term>/datum/desc/<page>
                // with the same POSTed values.
                var terms = request.Params("search");
                if (terms.Count == 0 && segments.Length >= 3 && segments[1] == "tunes")
                {
                    terms.Add(segments[2]);
                }
                var releases = _store.Releases.Where(r => r.Tracks.Any(t => t.Matches(terms))).ToList();
                return Listing("Search", releases, segments.Length == 6 ? Catalogue.PageNumber(segments[5]) : 1);
            }
            if (segments.Length >= 3 && segments[0] == "player" && segments[1] == "getJsonReleaseList")
            {
                var release = _catalogue.FindRelease(segments[2]);
                return release != null && _store.Releases.Contains(release) ? ReleaseList(release) : StandInResponse.NotFound(request.Path);
            }
            if (segments.Length == 2 && first == "release")
            {
                var release = _catalogue.FindRelease(segments[1]);
                return release != null ? ReleasePage(release) : StandInResponse.NotFound(request.Path);
            }
            if (segments.Length == 2 && first == "preview")
            {
                var track = _catalogue.FindTrack(segments[1].Replace(".mp3", ""));
                return track != null ? MediaFiles.Preview(track) : StandInResponse.NotFound(request.Path);
            }
            if (segments.Length == 4 && first == "images")
            {
                return MediaFiles.Cover("whatpeopleplay" + segments[3]);
            }
            // Cart requests only echo the item and format back; nothing is kept between requests.
            if (first == "cart")
            {
                return StandInResponse.Json("{\"status\":\"ok\",\"item\":" + Catalogue.Json(segments.Length > 2 ? segments[2] : "") + ",\"format\":" + Catalogue.Json(request.Param("format")) + "}");
            }
            return StandInResponse.NotFound(request.Path);
        }

        /// <summary>
        /// Release rows; the play link carries the release id both as a javascript: href (read for
        /// listings and charts) and as an onclick call (read for search results).
        /// </summary>
        private StandInResponse Listing(string heading, List<CatalogueRelease> releases, int page)
        {
            bool more;
            var html = new StringBuilder();
            html.Append("<!DOCTYPE html>\n<html><head><title>").Append(Catalogue.Html(heading)).Append("</title></head><body>\n<div id=\"list\">\n");
            var shaded = false;
            foreach (var release in Catalogue.Page(releases, page, _store.PageSize, out more))
            {
                var genres = release.Tracks.SelectMany(t => _store.GenresOf(t)).Distinct().Select(g => g.Name);
                var artists = string.Join(", ", release.Tracks.Select(t => t.Artist).Distinct());
                html.Append("<div class=\"").Append(shaded ? "listItem listItem_bgCol" : "listItem ").Append("\">\n");
                html.Append(" <div class=\"headline\"><div class=\"headline_1\">").Append(release.ReleaseDate.ToString("dd-MM-yyyy")).Append(" | ").Append(Catalogue.Html(release.CatalogueNumber)).Append("</div>");
                html.Append("<div class=\"headline_2\">").Append(Catalogue.Html(release.Compilation ? "Various Artists" : artists)).Append("</div>");
                html.Append("<div class=\"headline_3\">").Append(Catalogue.Html(string.Join(",", genres))).Append("</div></div>\n");
                html.Append(" <div class=\"col_1\"><div class=\"col_1_topDiv\"><div class=\"img\"><a href=\"/release/").Append(release.Id).Append("\"><img src=\"/images/releases/medium/")
                    .Append(release.Id).Append(".png\" alt=\"\"/></a></div>");
                html.Append("<div class=\"text\"><a href=\"/artist/").Append(Catalogue.Slug(artists)).Append("\">").Append(Catalogue.Html(artists)).Append("</a>");
                html.Append("<a href=\"/release/").Append(release.Id).Append("\">").Append(Catalogue.Html(release.Title)).Append("</a>");
                html.Append("<a href=\"/label/").Append(Catalogue.Slug(release.Label)).Append("\">").Append(Catalogue.Html(release.Label)).Append("</a></div></div></div>\n");
                html.Append(" <div class=\"col_2\"><div class=\"tracks\"><p><a href=\"/release/").Append(release.Id).Append("\">").Append(release.Tracks.Count).Append(" tracks</a></p></div></div>\n");
                html.Append(" <div class=\"foot\"><div class=\"playaddalltoplayer\"><a href=\"javascript:playRelease(").Append(release.Id).Append(");\" onclick=\"playRelease('")
                    .Append(release.Id).Append("');\">play all</a><a href=\"/cart/release/").Append(release.Id).Append("\">add all</a></div></div>\n</div>\n");
                shaded = !shaded;
            }
            html.Append("</div>\n");
            if (more)
            {
                html.Append("<p class=\"paging\"><a class=\"next\" href=\"page/").Append(page + 1).Append("\">next</a></p>\n");
            }
            html.Append("</body></html>\n");
            return StandInResponse.Html(html.ToString());
        }

        /// <summary>{"releaselist":[{name,title,bpm,path,price,track_id}]}: name is the artist, price is in euro without a sign.</summary>
        private StandInResponse ReleaseList(CatalogueRelease release)
        {
            var items = release.Tracks.Select(t => "{\"name\":" + Catalogue.Json(t.Artist) + ",\"title\":" + Catalogue.Json(t.FullTitle) + ",\"bpm\":" + t.Bpm
                + ",\"path\":" + Catalogue.Json("/preview/" + t.Id) + ",\"price\":" + Catalogue.Json(Catalogue.Money(_catalogue.StorePrice(_store, t.Mp3, "EUR")))
                + ",\"track_id\":" + Catalogue.Json(t.Id) + "}");
            return StandInResponse.Json("{\"releaselist\":[" + string.Join(",", items) + "]}");
        }

        private StandInResponse ReleasePage(CatalogueRelease release)
        {
            var html = new StringBuilder("<!DOCTYPE html>\n<html><head><title>" + Catalogue.Html(release.Title) + "</title></head><body>\n<h1>" + Catalogue.Html(release.Title) + "</h1>\n<ul>\n");
            foreach (var track in release.Tracks)
            {
                html.Append("<li><a href=\"/preview/").Append(track.Id).Append(".mp3\">").Append(Catalogue.Html(track.Artist + " - " + track.FullTitle)).Append("</a></li>\n");
            }
            return StandInResponse.Html(html.Append("</ul>\n</body></html>\n").ToString());
        }
    }
}
