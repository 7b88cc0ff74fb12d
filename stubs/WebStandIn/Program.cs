// WebStandIn: a stand-in for the music stores' web sites, the exchange-rate RSS feed, the maker's
// server and the Facebook sign-in, which the program cannot reach here. It answers as an HTTP
// proxy on 127.0.0.1:<port> (point http_proxy or the app's proxy setting at it), and generates
// every page from data/catalogue.xml:
//   www.trackitdown.net, preview-eu.trackitdown.net          TrackItDownSite
//   www.whatpeopleplay.com                                    WhatPeoplePlaySite
//   www.beatport.example, geo-samples/geo-media.beatport.example   BeatportSite
//   html-store.example                                        HtmlStoreSite
//   json-store.example                                        JsonStoreSite
//   <country code>.fxexchangerate.com                         ExchangeRateFeed
//   api.vendor-site.example, www.vendor-site.example (the maker's server)   ApiSite, from data/api.xml
//   www.facebook.com, graph.facebook.com (the sign-in)        FacebookSite
// Any other host gets 404; https (CONNECT) gets 501.
//
// Usage: mono WebStandIn.exe <port> [dataFolder]
using System;
using System.IO;

namespace WebStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: mono WebStandIn.exe <port> [dataFolder]");
                return 2;
            }
            var dataFolder = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            var catalogue = Catalogue.Load(Path.Combine(dataFolder, "catalogue.xml"));
            var server = new StandInServer(new ISiteGroup[]
            {
                new TrackItDownSite(catalogue),
                new WhatPeoplePlaySite(catalogue),
                new BeatportSite(catalogue),
                new HtmlStoreSite(catalogue),
                new JsonStoreSite(catalogue),
                new ExchangeRateFeed(catalogue),
                new ApiSite(dataFolder), new FacebookSite()
            });
            server.Run(port);
            return 0;
        }
    }
}
