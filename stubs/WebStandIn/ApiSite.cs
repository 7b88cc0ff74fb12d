// Stand-in for the maker's server: the vendor API at http://api.vendor-site.example/, which the
// clients in APICommon (ApiUtils, TrackhunterApiLoginManager, Utils.SendApplicationReport) and Core
// (AutoSyncManager, ChatManager, UpdateManager) call. Every operation is a POST of the XML that
// XmlSerializer writes for the request type, answered with the XML of the answer type (the table at
// the top of ApiUtils.cs); the package named by CheckForUpdate is a plain GET of /Updates/<file>.
//
// The answers are worked out from what the instances have sent, kept in memory while the program
// runs, plus data/api.xml (DJ charts, in-app messages, the latest version and its package, chat
// users). Application reports are written to <dataFolder>/reports/.
//   ProfileUpdate                 keeps the instance's actions; answers with the in-app messages of
//                                 api.xml for it (or for all) that it has not been given yet
//   GetPopularTracks              tracks of the genres shortlisted (ActionAddToShortlist) by the most
//                                 instances, then the latest first; paged by Offset and Count
//   GetDJCharts, GetChartTracks   api.xml's charts of the genres, and a chart's tracks, paged
//   GetUserShortlistedActionData  the artists or labels of the tracks shortlisted by the instance
//                                 and the other devices of its profile, most shortlisted first
//   LoginWithFacebook             a profile id per Facebook user id (the same one every time, even
//                                 after a restart); the instance becomes a device of the profile;
//                                 -1 without a user id or an instance id
//   GetAccountDevices, RemoveDevice   the profile's devices with their last call; a removed device
//                                 has its AutoSync changes refused until it signs in again
//   AutoSync/SendChanges, GetChanges, RequestData   each profile keeps the changes its devices
//                                 send; GetChanges gives an instance the other devices' changes it
//                                 has not had yet, oldest first, and DataRequested once after another
//                                 device asked for data
//   Chat/UserExists               an instance, or the e-mail address it signed in with, in api.xml
//   CheckForUpdate                api.xml's version and the URL of its package
//   ApplicationReport             the report is saved as received
// On www.vendor-site.example, the pages the web dialog opens posting AppInstanceID: GetFeedback and
// NewsletterSignup show a form; sending it keeps its fields in <dataFolder>/feedback/ or
// newsletter/ and moves on to /Thanks.
// An unknown path gets 404, a body that is not the expected XML 400.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace WebStandIn
{
    internal class ApiSite : ISiteGroup
    {
        private const string Host = "api.vendor-site.example";
        private const string WebHost = "www.vendor-site.example";
        private const string UpdatePath = "/Updates/";
        private const string ShortlistActionCode = "ActionAddToShortlist";

        private readonly object _stateLock = new object();
        private readonly string _dataFolder;
        private readonly string _reportFolder;
        private readonly XElement _data;
        private readonly Dictionary<string, ApiInstance> _instances = new Dictionary<string, ApiInstance>();
        private readonly Dictionary<int, ApiProfile> _profiles = new Dictionary<int, ApiProfile>();
        private readonly List<ShortlistedTrack> _shortlisted = new List<ShortlistedTrack>();
        private int _reportCount;

        public ApiSite(string dataFolder)
        {
            _data = XDocument.Load(Path.Combine(dataFolder, "api.xml")).Root;
            _dataFolder = dataFolder;
            _reportFolder = Path.Combine(dataFolder, "reports");
        }

        public bool ServesHost(string host)
        {
            return host == Host || host == WebHost;
        }

        public StandInResponse Handle(StandInRequest request)
        {
            if (request.Host == WebHost)
            {
                return WebPage(request);
            }
            if (request.Method == "GET" && request.Path.StartsWith(UpdatePath))
            {
                return Package(request.Path.Substring(UpdatePath.Length));
            }
            if (request.Method != "POST")
            {
                return StandInResponse.NotFound(request.Method + " " + request.Path);
            }
            XElement body;
            try
            {
                body = XDocument.Parse(request.Body).Root;
            }
            catch (XmlException exception)
            {
                return BadRequest("the body is not XML: " + exception.Message);
            }
            lock (_stateLock)
            {
                switch (request.Path.Trim('/'))
                {
                    case "ProfileUpdate":
                        return Answer(body, "ProfileUpdateRequest", ProfileUpdate);
                    case "GetPopularTracks":
                        return Answer(body, "GetPopularTracksRequest", GetPopularTracks);
                    case "GetChartTracks":
                        return Answer(body, "GetChartTracksRequest", GetChartTracks);
                    case "GetDJCharts":
                        return Answer(body, "GetDJChartsRequest", GetDJCharts);
                    case "GetUserShortlistedActionData":
                        return Answer(body, "GetUserShortlistedActionDataRequest", GetUserShortlistedActionData);
                    case "LoginWithFacebook":
                        return Answer(body, "FacebookLoginRequest", LoginWithFacebook);
                    case "GetAccountDevices":
                        return Answer(body, "ProfileRequest", GetAccountDevices);
                    case "RemoveDevice":
                        return Answer(body, "ProfileRequest", RemoveDevice);
                    case "AutoSync/SendChanges":
                        return Answer(body, "AutoSyncSendChangesRequest", SendChanges);
                    case "AutoSync/GetChanges":
                        return Answer(body, "AutoSyncGetChangesRequest", GetChanges);
                    case "AutoSync/RequestData":
                        return Answer(body, "ProfileRequest", RequestData);
                    case "Chat/UserExists":
                        return Answer(body, "ChatUserRequest", ChatUserExists);
                    case "CheckForUpdate":
                        return Answer(body, "UpdateCheckRequest", CheckForUpdate);
                    case "ApplicationReport":
                        return Answer(body, "ApplicationReport", SaveApplicationReport);
                    default:
                        return StandInResponse.NotFound(request.Path);
                }
            }
        }

        #region Operations

        private XElement ProfileUpdate(XElement request)
        {
            var instanceId = Value(request, "ApplicationInstanceId");
            if (string.IsNullOrEmpty(instanceId))
            {
                return OperationResponse(false, "ApplicationInstanceId is missing");
            }
            var instance = Touch(instanceId);
            instance.Platform = Value(request, "PlatformIdentifier") ?? instance.Platform;
            var actions = request.Element("Actions");
            if (actions != null)
            {
                foreach (var action in actions.Elements("ApiAction"))
                {
                    instance.Actions.Add(new XElement(action));
                    if (Value(action, "Code") == ShortlistActionCode)
                    {
                        var track = ParsePayload(Value(action, "Data"));
                        if (track != null)
                        {
                            _shortlisted.Add(new ShortlistedTrack { InstanceId = instanceId, Received = DateTime.Now, Track = track });
                        }
                    }
                }
            }
            var messages = new XElement("InAppMessages");
            foreach (var message in Data("InAppMessages", "Message"))
            {
                var target = Attribute(message, "for", "all");
                var messageId = Attribute(message, "id", "");
                if ((target == "all" || target == instanceId) && instance.MessagesGiven.Add(messageId))
                {
                    messages.Add(InAppMessage(message));
                }
            }
            var piggyback = new XElement("ProfileUpdatePiggybackResponse", new XElement("RemoteAppProfile"), messages);
            return OperationResponse(true, ToXml(piggyback));
        }

        private XElement GetPopularTracks(XElement request)
        {
            Touch(Value(request, "ApplicationInstanceId"));
            var genres = Strings(request, "Genres");
            var popular = _shortlisted
                .GroupBy(s => TrackKey(s.Track))
                .Select(g => new
                {
                    Instances = g.Select(s => s.InstanceId).Distinct().Count(),
                    Latest = g.OrderBy(s => s.Received).Last()
                })
                .Where(p => InGenres(Strings(p.Latest.Track, "Genres"), genres))
                .OrderByDescending(p => p.Instances)
                .ThenByDescending(p => p.Latest.Received)
                .Select(p => TrackForList(p.Latest.Track))
                .ToList();
            return TracksResponse(popular, Int(request, "Offset"), Int(request, "Count"));
        }

        private XElement GetDJCharts(XElement request)
        {
            var genres = Strings(request, "Genres");
            var charts = new XElement("ArrayOfDJChartData");
            foreach (var chart in Data("Charts", "Chart").Where(c => InGenres(Catalogue.List(Attribute(c, "genres", ""), ','), genres)))
            {
                charts.Add(new XElement("DJChartData",
                    new XElement("DJ", Attribute(chart, "dj", "")),
                    new XElement("Name", Attribute(chart, "name", "")),
                    new XElement("Genres", Catalogue.List(Attribute(chart, "genres", ""), ',').Select(g => new XElement("string", g))),
                    new XElement("Id", Attribute(chart, "id", ""))));
            }
            return charts;
        }

        private XElement GetChartTracks(XElement request)
        {
            Touch(Value(request, "ApplicationInstanceId"));
            var chartId = Value(request, "ChartId");
            var chart = Data("Charts", "Chart").FirstOrDefault(c => Attribute(c, "id", "") == chartId);
            var tracks = chart != null ? chart.Elements("Track").Select(ChartTrack).ToList() : new List<XElement>();
            return TracksResponse(tracks, Int(request, "Offset"), Int(request, "Count"));
        }

        private XElement GetUserShortlistedActionData(XElement request)
        {
            var instance = Touch(Value(request, "ApplicationInstanceId"));
            var field = Value(request, "Type") == "PublishingLabel" ? "PublishingLabel" : "Artist";
            ApiProfile profile;
            var instanceIds = _profiles.TryGetValue(instance.ProfileId, out profile) ? profile.Devices : new List<string> { instance.Id };
            var answer = new XElement("ArrayOfUserShortlistedTrackActionData");
            var names = _shortlisted
                .Where(s => instanceIds.Contains(s.InstanceId))
                .Select(s => Value(s.Track, field))
                .Where(n => !string.IsNullOrEmpty(n))
                .GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase);
            foreach (var name in names)
            {
                answer.Add(new XElement("UserShortlistedTrackActionData", new XElement("Name", name.Key), new XElement("Count", name.Count())));
            }
            return answer;
        }

        private XElement LoginWithFacebook(XElement request)
        {
            var facebookUserId = Value(request, "FacebookUserId");
            var instanceId = Value(request, "ApplicationInstanceId");
            if (string.IsNullOrEmpty(facebookUserId) || string.IsNullOrEmpty(instanceId))
            {
                return new XElement("LoginResponse", new XElement("ProfileId", -1));
            }
            var profile = _profiles.Values.FirstOrDefault(p => p.FacebookUserId == facebookUserId);
            if (profile == null)
            {
                // the id comes from the user id, so it survives a restart of the stand-in
                var profileId = 1000 + (int)(StableHash(facebookUserId) % 900000);
                while (_profiles.ContainsKey(profileId))
                {
                    profileId++;
                }
                profile = new ApiProfile { Id = profileId, FacebookUserId = facebookUserId };
                _profiles[profileId] = profile;
            }
            profile.Name = Value(request, "Name");
            profile.EmailAddress = Value(request, "EmailAddress");
            var instance = Touch(instanceId);
            ApiProfile previous;
            if (instance.ProfileId != profile.Id && _profiles.TryGetValue(instance.ProfileId, out previous))
            {
                previous.Devices.Remove(instanceId);
            }
            instance.ProfileId = profile.Id;
            if (!profile.Devices.Contains(instanceId))
            {
                profile.Devices.Add(instanceId);
            }
            return new XElement("LoginResponse", new XElement("ProfileId", profile.Id));
        }

        private XElement GetAccountDevices(XElement request)
        {
            Touch(Value(request, "ApplicationInstanceId"));
            var devices = new XElement("ArrayOfProfileDevicesDataModel");
            ApiProfile profile;
            if (_profiles.TryGetValue(Int(request, "ProfileId"), out profile))
            {
                foreach (var device in profile.Devices.Select(d => _instances[d]))
                {
                    devices.Add(new XElement("ProfileDevicesDataModel",
                        new XElement("ApplicationInstanceId", device.Id),
                        device.Platform != null ? new XElement("PlatformIdentifier", device.Platform) : null,
                        new XElement("LastUsed", Date(device.LastUsed))));
                }
            }
            return devices;
        }

        private XElement RemoveDevice(XElement request)
        {
            var instanceId = Value(request, "ApplicationInstanceId");
            ApiProfile profile;
            if (!_profiles.TryGetValue(Int(request, "ProfileId"), out profile) || !profile.Devices.Remove(instanceId ?? ""))
            {
                return OperationResponse(false, "The device is not on this account");
            }
            _instances[instanceId].ProfileId = -1;
            profile.DataRequested.Remove(instanceId);
            return OperationResponse(true, "The device has been removed from the account");
        }

        private XElement SendChanges(XElement request)
        {
            var instanceId = Value(request, "ApplicationInstanceId");
            var profile = DeviceProfile(request);
            if (profile == null)
            {
                return OperationResponse(false, "This device is not signed in to the account, please sign in again");
            }
            var changes = request.Element("Changes");
            var count = 0;
            if (changes != null)
            {
                foreach (var change in changes.Elements("ApiAction"))
                {
                    profile.Changes.Add(new SyncChange { InstanceId = instanceId, Change = new XElement(change) });
                    count++;
                }
            }
            return OperationResponse(true, count + " changes received");
        }

        private XElement GetChanges(XElement request)
        {
            var instanceId = Value(request, "ApplicationInstanceId");
            var profile = DeviceProfile(request);
            var changes = new XElement("Changes");
            var moreAvailable = false;
            var dataRequested = false;
            if (profile != null)
            {
                var maxChanges = Int(request, "MaxChanges") > 0 ? Int(request, "MaxChanges") : int.MaxValue;
                int next;
                profile.ChangesGiven.TryGetValue(instanceId, out next);
                var given = 0;
                for (; next < profile.Changes.Count; next++)
                {
                    if (profile.Changes[next].InstanceId == instanceId)
                    {
                        continue;
                    }
                    if (given == maxChanges)
                    {
                        moreAvailable = true;
                        break;
                    }
                    changes.Add(new XElement(profile.Changes[next].Change));
                    given++;
                }
                profile.ChangesGiven[instanceId] = next;
                dataRequested = profile.DataRequested.Remove(instanceId);
            }
            return new XElement("AutoSyncChangesResponse", changes, new XElement("MoreAvailable", Bool(moreAvailable)), new XElement("DataRequested", Bool(dataRequested)));
        }

        private XElement RequestData(XElement request)
        {
            var instanceId = Value(request, "ApplicationInstanceId");
            var profile = DeviceProfile(request);
            if (profile == null)
            {
                return OperationResponse(false, "This device is not signed in to the account, please sign in again");
            }
            foreach (var device in profile.Devices.Where(d => d != instanceId))
            {
                profile.DataRequested.Add(device);
            }
            return OperationResponse(true, (profile.Devices.Count - 1) + " other devices asked");
        }

        private XElement ChatUserExists(XElement request)
        {
            var instance = Touch(Value(request, "ApplicationInstanceId"));
            ApiProfile profile;
            var email = _profiles.TryGetValue(instance.ProfileId, out profile) ? profile.EmailAddress : null;
            var user = Data("ChatUsers", "ChatUser").FirstOrDefault(u =>
                Attribute(u, "instance", null) == instance.Id ||
                (email != null && string.Equals(Attribute(u, "email", null), email, StringComparison.OrdinalIgnoreCase)));
            return new XElement("ChatUserResponse",
                new XElement("Exists", Bool(user != null)),
                new XElement("UnreadMessageCount", user != null ? int.Parse(Attribute(user, "unread", "0"), CultureInfo.InvariantCulture) : 0));
        }

        private XElement CheckForUpdate(XElement request)
        {
            var update = _data.Element("Update");
            var answer = new XElement("UpdateCheckResponse");
            if (update != null)
            {
                answer.Add(new XElement("LatestVersion", Attribute(update, "version", "")));
                answer.Add(new XElement("PackageUrl", "http://" + Host + UpdatePath + Attribute(update, "file", "")));
            }
            return answer;
        }

        private XElement SaveApplicationReport(XElement report)
        {
            Directory.CreateDirectory(_reportFolder);
            var name = new string((Value(report, "Name") ?? "ApplicationReport").Where(char.IsLetterOrDigit).ToArray());
            var path = Path.Combine(_reportFolder, name + "_" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "_" + (++_reportCount) + ".xml");
            File.WriteAllText(path, ToXml(report), new UTF8Encoding(false));
            Console.WriteLine("application report saved to " + path);
            return OperationResponse(true, "Thank you, your report has been received");
        }

        private StandInResponse Package(string file)
        {
            var update = _data.Element("Update");
            if (update == null || file != Attribute(update, "file", ""))
            {
                return StandInResponse.NotFound(UpdatePath + file);
            }
            return StandInResponse.Bytes("application/octet-stream", Encoding.UTF8.GetBytes(update.Value.Trim()));
        }

        #endregion

        #region Web pages

        private StandInResponse WebPage(StandInRequest request)
        {
            var page = request.Path.Trim('/');
            if (page == "Thanks")
            {
                return FacebookSite.Page("Thank you", "<p>Thank you, it has been received.</p>\n");
            }
            if (page != "GetFeedback" && page != "NewsletterSignup")
            {
                return StandInResponse.NotFound(request.Path);
            }
            var feedback = page == "GetFeedback";
            var field = feedback ? "Message" : "EmailAddress";
            if (request.Param(field) == null)
            {
                return FacebookSite.Page(feedback ? "Feedback" : "Newsletter", FacebookSite.Form("/" + page, request, field, feedback ? "Your feedback" : "Your e-mail address"));
            }
            lock (_stateLock)
            {
                var folder = Path.Combine(_dataFolder, feedback ? "feedback" : "newsletter");
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, page + "_" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "_" + (++_reportCount) + ".txt");
                File.WriteAllLines(path, request.Parameters.Select(p => p.Key + "=" + string.Join(",", p.Value)), new UTF8Encoding(false));
                Console.WriteLine(page + " saved to " + path);
            }
            return FacebookSite.MoveOn("Sent", "http://" + WebHost + "/Thanks");
        }

        #endregion

        #region State

        private class ApiInstance
        {
            public string Id;
            public string Platform;
            public DateTime LastUsed;
            public int ProfileId = -1;
            public readonly List<XElement> Actions = new List<XElement>();
            public readonly HashSet<string> MessagesGiven = new HashSet<string>();
        }

        private class ApiProfile
        {
            public int Id;
            public string FacebookUserId;
            public string Name;
            public string EmailAddress;
            public readonly List<string> Devices = new List<string>();
            public readonly List<SyncChange> Changes = new List<SyncChange>();
            // per device, the index of the first change it has not looked at yet
            public readonly Dictionary<string, int> ChangesGiven = new Dictionary<string, int>();
            public readonly HashSet<string> DataRequested = new HashSet<string>();
        }

        private class SyncChange
        {
            public string InstanceId;
            public XElement Change;
        }

        private class ShortlistedTrack
        {
            public string InstanceId;
            public DateTime Received;
            public XElement Track;
        }

        /// <summary>
        /// The instance, known from now on, with this call as its last use.
        /// </summary>
        private ApiInstance Touch(string instanceId)
        {
            instanceId = instanceId ?? "";
            ApiInstance instance;
            if (!_instances.TryGetValue(instanceId, out instance))
            {
                instance = new ApiInstance { Id = instanceId };
                _instances[instanceId] = instance;
            }
            instance.LastUsed = DateTime.Now;
            return instance;
        }

        /// <summary>
        /// The request's profile when the requesting instance is one of its devices, else null.
        /// </summary>
        private ApiProfile DeviceProfile(XElement request)
        {
            var instance = Touch(Value(request, "ApplicationInstanceId"));
            ApiProfile profile;
            return instance.ProfileId == Int(request, "ProfileId") && _profiles.TryGetValue(instance.ProfileId, out profile) ? profile : null;
        }

        #endregion

        #region Tracks

        private static XElement TracksResponse(List<XElement> tracks, int offset, int count)
        {
            offset = Math.Max(0, offset);
            var page = tracks.Skip(offset).Take(count > 0 ? count : tracks.Count);
            return new XElement("GetTracksResponse",
                new XElement("TotalTracks", tracks.Count),
                new XElement("Offset", offset),
                new XElement("Tracks", page));
        }

        // a shortlisted track as another instance gets it: not listened, and without the local copy
        private static XElement TrackForList(XElement track)
        {
            var copy = new XElement(track) { Name = "DLL_Track" };
            copy.Elements("PreloadedPreviewURL").Remove();
            var listened = copy.Element("Listened");
            if (listened != null)
            {
                listened.Value = "false";
            }
            return copy;
        }

        private static XElement ChartTrack(XElement track)
        {
            var source = Attribute(track, "source", "");
            return new XElement("DLL_Track",
                new XElement("Title", Attribute(track, "title", "")),
                new XElement("Artist", Attribute(track, "artist", "")),
                new XElement("Remixer", Attribute(track, "remixer", "")),
                new XElement("PublishingLabel", Attribute(track, "label", "")),
                new XElement("Genres", Catalogue.List(Attribute(track, "genres", ""), ',').Select(g => new XElement("string", g))),
                new XElement("ReleaseDate", Date(DateTime.Today.AddDays(-int.Parse(Attribute(track, "releasedDaysAgo", "0"), CultureInfo.InvariantCulture)))),
                new XElement("PreviewURL", Attribute(track, "preview", "")),
                new XElement("CoverURL", Attribute(track, "cover", "")),
                new XElement("FromReleaseTitle", Attribute(track, "release", "")),
                new XElement("Bpm", Attribute(track, "bpm", "0")),
                new XElement("Listened", "false"),
                new XElement("AvailableAsTrack", "true"),
                new XElement("AvailableAsStem", "false"),
                new XElement("Prices", new XElement("DLL_TrackPrice",
                    new XElement("Source", source),
                    new XElement("Currency", Attribute(track, "currency", "")),
                    new XElement("Price", Attribute(track, "price", "0")),
                    new XElement("Format", "mp3"))),
                new XElement("Sources", new XElement("DLL_TrackSource",
                    new XElement("Source", source),
                    new XElement("URL", Attribute(track, "url", "")))));
        }

        // the same track for the application is the same title and artist
        private static string TrackKey(XElement track)
        {
            return ((Value(track, "Title") ?? "") + "\n" + (Value(track, "Artist") ?? "")).ToLowerInvariant();
        }

        // no genres asked for means every genre
        private static bool InGenres(List<string> trackGenres, List<string> genres)
        {
            return genres.Count == 0 || trackGenres.Any(t => genres.Contains(t, StringComparer.OrdinalIgnoreCase));
        }

        private static XElement ParsePayload(string xml)
        {
            try
            {
                return string.IsNullOrEmpty(xml) ? null : XDocument.Parse(xml).Root;
            }
            catch (XmlException)
            {
                return null;
            }
        }

        #endregion

        #region XML

        private StandInResponse Answer(XElement body, string expectedRoot, Func<XElement, XElement> operation)
        {
            if (body.Name.LocalName != expectedRoot)
            {
                return BadRequest("expected " + expectedRoot + ", got " + body.Name.LocalName);
            }
            return StandInResponse.Text("text/xml; charset=utf-8", ToXml(operation(body)));
        }

        private static StandInResponse BadRequest(string why)
        {
            var response = StandInResponse.Text("text/plain; charset=utf-8", why + "\n");
            response.Status = 400;
            return response;
        }

        private IEnumerable<XElement> Data(string group, string item)
        {
            var groupElement = _data.Element(group);
            return groupElement != null ? groupElement.Elements(item) : Enumerable.Empty<XElement>();
        }

        private static XElement InAppMessage(XElement message)
        {
            var targetVersion = Attribute(message, "targetVersion", null);
            return new XElement("InAppMessage",
                new XElement("MessageID", Attribute(message, "id", "")),
                new XElement("Date", Date(DateTime.Today.AddDays(-int.Parse(Attribute(message, "daysAgo", "0"), CultureInfo.InvariantCulture)))),
                new XElement("TargetPlatform", "Undefined"),
                targetVersion != null ? new XElement("TargetVersion", targetVersion) : null,
                new XElement("ExpirationCriteria", Attribute(message, "expiration", "OneOff")),
                new XElement("DisplayCriteria", Attribute(message, "display", "Paused")),
                new XElement("Url", Attribute(message, "url", "")),
                new XElement("CriteriaDate", Date(DateTime.MinValue)),
                new XElement("ActionButtons", message.Elements("Button").Select(b => new XElement("InAppMessageActionButton",
                    new XElement("Label", Attribute(b, "label", "")),
                    new XElement("Url", Attribute(b, "url", ""))))));
        }

        private static XElement OperationResponse(bool success, string message)
        {
            return new XElement("OperationResponse", new XElement("Success", Bool(success)), new XElement("Message", message));
        }

        private static string ToXml(XElement root)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + root;
        }

        private static string Value(XElement parent, string name)
        {
            var element = parent.Element(name);
            return element != null ? element.Value : null;
        }

        private static int Int(XElement parent, string name)
        {
            int value;
            return int.TryParse(Value(parent, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private static List<string> Strings(XElement parent, string name)
        {
            var element = parent.Element(name);
            return element != null ? element.Elements("string").Select(s => s.Value).ToList() : new List<string>();
        }

        private static string Attribute(XElement element, string name, string fallback)
        {
            var attribute = element.Attribute(name);
            return attribute != null ? attribute.Value : fallback;
        }

        private static string Bool(bool value)
        {
            return value ? "true" : "false";
        }

        private static string Date(DateTime date)
        {
            return XmlConvert.ToString(date, XmlDateTimeSerializationMode.RoundtripKind);
        }

        // FNV-1a, so the value is the same in every run (string.GetHashCode need not be)
        private static uint StableHash(string text)
        {
            var hash = 2166136261;
            foreach (var c in text)
            {
                hash = (hash ^ c) * 16777619;
            }
            return hash;
        }

        #endregion
    }
}
