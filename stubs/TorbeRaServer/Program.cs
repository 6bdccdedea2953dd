// Stand-in for the TorbeRa school platform's REST API: a console program on HttpListener, bound to
// 127.0.0.1, that serves the endpoints the plug-in's gateway calls from a JSON data file, keeping
// its state (tokens, links, change set id, processing option, logged errors) in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using clBLL.nP3Engine;
using clBLL.nSecurity;
using clBLL.nSync;
using clDAL.nLog;
using clEnum;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TorbeRaServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: mono TorbeRaServer.exe <port> <data file>");
                return 1;
            }

            var api = new SchoolApi(ServerData.Load(args[1]));
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
                listener.Start();
                Console.WriteLine("TorbeRaServer listening on http://127.0.0.1:{0}/", port);
                while (true)
                {
                    api.Handle(listener.GetContext());
                }
            }
        }
    }

    internal class ApiException : Exception
    {
        public ApiException(int status, string message) : base(message)
        {
            Status = status;
        }

        public int Status { get; private set; }
    }

    /// <summary>The parts of one request a handler reads.</summary>
    internal class Call
    {
        public Dictionary<string, string> Query { get; set; }
        public string Body { get; set; }
        public string PathTail { get; set; }

        public string Get(string name)
        {
            string value;
            return Query.TryGetValue(name, out value) ? value : null;
        }

        public string Require(string name)
        {
            string value = Get(name);
            if (string.IsNullOrEmpty(value))
            {
                throw new ApiException(400, "Missing parameter " + name);
            }

            return value;
        }
    }

    internal class RepositoryLink
    {
        public int ObjectType { get; set; }
        public int InternalId { get; set; }
        public string ExternalId { get; set; }
        public DateTime Created { get; set; }
    }

    internal class SchoolApi
    {
        private const int PageSize = 2;
        private const int UserObjectType = 6;
        private const string UnlinkedPrefix = "!UNLINKED!";
        private const string ExtendedRoute = "GET /api/user/extended/*";

        private readonly ServerData _data;
        private readonly Dictionary<string, Func<Call, string>> _routes;
        private readonly HashSet<string> _openRoutes = new HashSet<string>()
        {
            "POST /api/authentication/login",
            "GET /api/Integration/Status",
            "GET /api/webapp/schoolcontext"
        };
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly Dictionary<string, RepositoryLink> _links = new Dictionary<string, RepositoryLink>();
        private readonly List<cVendorExceptionLogMessage> _loggedErrors = new List<cVendorExceptionLogMessage>();

        public SchoolApi(ServerData data)
        {
            _data = data;
            _routes = new Dictionary<string, Func<Call, string>>()
            {
                { "POST /api/authentication/login", Login },
                { "GET /api/Integration/Status", IntegrationStatus },
                { "GET /api/user/UserFullSync", UserFullSync },
                { "GET /api/user/userchanged", UserChanged },
                { "GET /api/user/userlinked", UserLinked },
                { "POST /api/repository/repositoryitems", RepositoryItems },
                { ExtendedRoute, UserExtended },
                { "GET /api/user/UserByExternalId", UserByExternalId },
                { "GET /api/webapp/schoolcontext", GetSchoolContext },
                { "GET /api/ConnectRE/SchoolName", SchoolName },
                { "GET /api/SchoolInfo/AllSchoolYears", c => Json(_data.SchoolYears) },
                { "GET /api/SchoolInfo/GradeLevel", c => Json(_data.GradeLevels) },
                { "GET /api/ConnectRE/LastChangeSetId", c => Json(new { lastChangeSetId = _data.LastChangeSetId }) },
                { "POST /api/ConnectRE/LastChangeSetId", SaveLastChangeSetId },
                { "POST /api/ConnectRE/ConnectRELinksInvalidDelete", DeleteInvalidLinks },
                { "GET /api/ConnectRE/GetNewMatchingCandidates", GetNewMatchingCandidates },
                { "GET /api/ConnectRE/GetUnlinkedSpouses", GetUnlinkedSpouses },
                { "GET /api/ConnectRE/GetEnrolledUsers", c => Json(_data.Users.Where(u => u.EnrollDate != DateTime.MinValue).Select(u => u.user_id.Value)) },
                { "POST /api/WebApp/LogVendorError", LogVendorError },
                { "GET /api/ConnectRE/ConnectREBusinessProcessingOption", c => Json(_data.UseLegacyBusinessProcessing) },
                { "POST /api/ConnectRE/ConnectREBusinessProcessingOption", SaveBusinessProcessingOption }
            };

            foreach (UserExtendedSync user in _data.Users.Where(u => !string.IsNullOrEmpty(u.vendor_external_id)))
            {
                SetLink(UserObjectType, user.user_id.Value, user.vendor_external_id, DateTime.MinValue);
            }
        }

        public void Handle(HttpListenerContext context)
        {
            int status = 200;
            string body;
            try
            {
                body = Dispatch(context.Request);
            }
            catch (ApiException ex)
            {
                status = ex.Status;
                body = Json(new { Message = ex.Message });
            }
            catch (Exception ex)
            {
                status = 500;
                body = Json(new { Message = ex.Message });
            }

            try
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(body ?? string.Empty);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // the client went away; nothing to answer
            }
        }

        private string Dispatch(HttpListenerRequest request)
        {
            string route = request.HttpMethod + " " + request.Url.AbsolutePath.TrimEnd('/');
            var call = new Call() { Query = ParseQuery(request.Url.Query) };
            if (route.StartsWith("GET /api/user/extended/", StringComparison.Ordinal))
            {
                call.PathTail = route.Substring("GET /api/user/extended/".Length);
                route = ExtendedRoute;
            }

            Func<Call, string> handler;
            if (!_routes.TryGetValue(route, out handler))
            {
                throw new ApiException(404, "Not found");
            }

            if (!_openRoutes.Contains(route) && !_tokens.Contains(call.Get("t") ?? string.Empty))
            {
                throw new ApiException(401, "Invalid or missing token");
            }

            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                call.Body = reader.ReadToEnd();
            }

            return handler(call);
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string part in query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = part.IndexOf('=');
                string name = WebUtility.UrlDecode(equals < 0 ? part : part.Substring(0, equals));
                result[name] = equals < 0 ? string.Empty : WebUtility.UrlDecode(part.Substring(equals + 1));
            }

            return result;
        }

        private static string Json(object value)
        {
            return JsonConvert.SerializeObject(value, ServerData.JsonSettings);
        }

        private static JToken ParseBody(Call call)
        {
            try
            {
                return JToken.Parse(call.Body);
            }
            catch (JsonException ex)
            {
                throw new ApiException(400, "Body is not JSON: " + ex.Message);
            }
        }

        private static HashSet<int> ParseIds(string csv)
        {
            var ids = new HashSet<int>();
            foreach (string part in (csv ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int id;
                if (!int.TryParse(part.Trim(), out id))
                {
                    throw new ApiException(400, "Not a list of ids: " + csv);
                }

                ids.Add(id);
            }

            return ids;
        }

        private static DateTime ParseDate(Call call, string name)
        {
            DateTime date;
            if (!DateTime.TryParseExact(call.Require(name), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                throw new ApiException(400, "Not a yyyy-MM-dd date: " + name);
            }

            return date;
        }

        private static bool HasAnyRole(UserExtendedSync user, HashSet<int> roleIds)
        {
            return user.RoleList.Any(r => roleIds.Contains(r.base_role_id));
        }

        private static bool IsSpouse(RelationshipData relationship)
        {
            return relationship.rel_id == cEnum.eUserRelationship.Spouse
                || relationship.rel_id == cEnum.eUserRelationship.SecondarySpouse
                || relationship.rel_id == cEnum.eUserRelationship.Partner;
        }

        private RepositoryLink GetUserLink(int userId)
        {
            RepositoryLink link;
            return _links.TryGetValue(UserObjectType + ":" + userId, out link) ? link : null;
        }

        private bool IsLinked(UserExtendedSync user)
        {
            return GetUserLink(user.user_id.Value) != null;
        }

        private void SetLink(int objectType, int internalId, string externalId, DateTime created)
        {
            string key = objectType + ":" + internalId;
            RepositoryLink existing;
            if (_links.TryGetValue(key, out existing) && existing.ExternalId == externalId)
            {
                return;
            }

            _links[key] = new RepositoryLink() { ObjectType = objectType, InternalId = internalId, ExternalId = externalId, Created = created };
        }

        /// <summary>Fills in the parts kept elsewhere: the link and the relationships as seen from this user.</summary>
        private UserExtendedSync Prepare(UserExtendedSync user)
        {
            int userId = user.user_id.Value;
            RepositoryLink link = GetUserLink(userId);
            user.vendor_external_id = link == null ? null : link.ExternalId;
            user.ID = userId;
            user.RelationshipList = _data.Relationships
                .Where(r => r.user_id1 == userId || r.user_id2 == userId)
                .Select(r =>
                {
                    int otherId = r.user_id1 == userId ? r.user_id2 : r.user_id1;
                    UserExtendedSync other = _data.Users.FirstOrDefault(u => u.user_id == otherId);
                    RepositoryLink otherLink = GetUserLink(otherId);
                    return new RelationshipSync()
                    {
                        UserId = userId,
                        user_id1 = r.user_id1,
                        user_id2 = r.user_id2,
                        rel_id = (byte)r.rel_id,
                        short_description1 = r.short_description1,
                        short_description2 = r.short_description2,
                        RelatedUserVendorId = otherLink == null ? null : otherLink.ExternalId,
                        Firstname = other == null ? null : other.firstname,
                        Lastname = other == null ? null : other.lastname
                    };
                })
                .ToList();
            return user;
        }

        private List<UserExtendedSync> PrepareAll(IEnumerable<UserExtendedSync> users)
        {
            return users.OrderBy(u => u.user_id).Select(Prepare).ToList();
        }

        private static List<int> Ids(IEnumerable<UserExtendedSync> users)
        {
            return users.Select(u => u.user_id.Value).OrderBy(id => id).ToList();
        }

        // E1
        private string Login(Call call)
        {
            JObject body = ParseBody(call) as JObject;
            LoginData login = _data.Login;
            if (body == null
                || !string.Equals((string)body["username"], login.UserName, StringComparison.OrdinalIgnoreCase)
                || (string)body["password"] != login.Password
                || (string)body["vendorkey"] != login.VendorKey)
            {
                throw new ApiException(401, "Invalid user name, password or vendor key");
            }

            string token = Guid.NewGuid().ToString("N");
            _tokens.Add(token);
            return Json(new LoginContext() { Token = token, UserId = login.UserId });
        }

        // E2
        private string IntegrationStatus(Call call)
        {
            return Json(_data.Integration);
        }

        // E3
        private string UserFullSync(Call call)
        {
            HashSet<int> roleIds = ParseIds(call.Get("baseRoleId"));
            int marker = int.MinValue;
            if (call.Get("marker") != null && !int.TryParse(call.Get("marker"), NumberStyles.Integer, CultureInfo.InvariantCulture, out marker))
            {
                throw new ApiException(400, "Not a user id: marker");
            }

            List<UserExtendedSync> matching = _data.Users.Where(u => HasAnyRole(u, roleIds)).ToList();
            return Json(new FullSync()
            {
                Users = PrepareAll(matching.Where(u => u.user_id > marker).OrderBy(u => u.user_id).Take(PageSize)),
                TotalRecords = matching.Count
            });
        }

        // E4
        private string UserChanged(Call call)
        {
            DateTime start = ParseDate(call, "startdate");
            DateTime end = ParseDate(call, "enddate");
            HashSet<int> roleIds = ParseIds(call.Get("baseRoleId"));
            return Json(PrepareAll(_data.Users.Where(u => u.AuditDate.Date >= start && u.AuditDate.Date <= end && HasAnyRole(u, roleIds))));
        }

        // E5
        private string UserLinked(Call call)
        {
            return Json(_links.Values
                .Where(l => l.ObjectType == UserObjectType)
                .OrderBy(l => l.InternalId)
                .Select(l => new UserExtendedSyncLink() { ExternalID = l.ExternalId, ID = l.InternalId }));
        }

        // E6: links posted by the plug-in; "!UNLINKED!<guid>" removes one
        private string RepositoryItems(Call call)
        {
            JArray items = ParseBody(call) as JArray;
            if (items == null)
            {
                throw new ApiException(400, "Expected an array of repository items");
            }

            int count = 0;
            foreach (JObject item in items.OfType<JObject>())
            {
                int objectType = (int?)item["ObjectType"] ?? 0;
                int internalId = (int?)item["InternalId"] ?? 0;
                string externalId = (string)item["ExternalId"];
                if (string.IsNullOrEmpty(externalId))
                {
                    continue;
                }

                if (externalId.StartsWith(UnlinkedPrefix, StringComparison.Ordinal))
                {
                    _links.Remove(objectType + ":" + internalId);
                }
                else
                {
                    SetLink(objectType, internalId, externalId, DateTime.Now);
                    UserExtendedSync user = _data.Users.FirstOrDefault(u => u.user_id == internalId);
                    DateTime? lastSyncDate = (DateTime?)item["LastSyncDate"];
                    if (objectType == UserObjectType && user != null && lastSyncDate.HasValue)
                    {
                        user.LastSyncDate = lastSyncDate.Value;
                    }
                }

                count++;
            }

            return Json(new { Message = count.ToString(CultureInfo.InvariantCulture) });
        }

        // E7
        private string UserExtended(Call call)
        {
            int userId;
            if (!int.TryParse(call.PathTail, out userId))
            {
                throw new ApiException(404, "Not found");
            }

            UserExtendedSync user = _data.Users.FirstOrDefault(u => u.user_id == userId);
            return Json(user == null ? null : Prepare(user));
        }

        // E8
        private string UserByExternalId(Call call)
        {
            string externalId = call.Require("externalId");
            return Json(PrepareAll(_data.Users.Where(u => IsLinked(u) && GetUserLink(u.user_id.Value).ExternalId == externalId)));
        }

        // E9: the school's local time is this machine's local time
        private string GetSchoolContext(Call call)
        {
            SchoolContext context = _data.SchoolContext;
            context.SchoolInfo.ServerDateTime = DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Unspecified);
            return Json(context);
        }

        // E10
        private string SchoolName(Call call)
        {
            return string.IsNullOrEmpty(_data.SchoolName) ? "{}" : Json(_data.SchoolName);
        }

        // E14: the body is a lenient literal such as { lastChangeSetId: "<guid>"}
        private string SaveLastChangeSetId(Call call)
        {
            JObject body = ParseBody(call) as JObject;
            Guid id;
            if (body == null || !Guid.TryParse((string)body["lastChangeSetId"], out id))
            {
                throw new ApiException(400, "Expected { lastChangeSetId: \"<guid>\" }");
            }

            _data.LastChangeSetId = id;
            return null;
        }

        // E15: removes every link made after the given time; answers the users whose link went
        private string DeleteInvalidLinks(Call call)
        {
            long ticks;
            if (!long.TryParse(call.Require("ticks"), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) || ticks < 0 || ticks > DateTime.MaxValue.Ticks)
            {
                throw new ApiException(400, "Not a tick count: ticks");
            }

            var since = new DateTime(ticks);
            List<RepositoryLink> invalid = _links.Values.Where(l => l.Created > since).ToList();
            foreach (RepositoryLink link in invalid)
            {
                _links.Remove(link.ObjectType + ":" + link.InternalId);
            }

            return Json(invalid.Where(l => l.ObjectType == UserObjectType).Select(l => l.InternalId).OrderBy(id => id).ToList());
        }

        // E16
        private string GetNewMatchingCandidates(Call call)
        {
            HashSet<int> originalRoleIds = ParseIds(call.Get("originalBaseRoleIds"));
            HashSet<int> newRoleIds = ParseIds(call.Get("newBaseRoleIds"));
            return Json(Ids(_data.Users.Where(u => !IsLinked(u) && HasAnyRole(u, newRoleIds) && !HasAnyRole(u, originalRoleIds))));
        }

        // E17
        private string GetUnlinkedSpouses(Call call)
        {
            ParseDate(call, "lastSyncDate");
            var linkedIds = new HashSet<int>(Ids(_data.Users.Where(IsLinked)));
            var spouseIds = new HashSet<int>();
            foreach (RelationshipData relationship in _data.Relationships.Where(IsSpouse))
            {
                if (linkedIds.Contains(relationship.user_id1))
                {
                    spouseIds.Add(relationship.user_id2);
                }

                if (linkedIds.Contains(relationship.user_id2))
                {
                    spouseIds.Add(relationship.user_id1);
                }
            }

            return Json(Ids(_data.Users.Where(u => spouseIds.Contains(u.user_id.Value) && !IsLinked(u))));
        }

        // E19
        private string LogVendorError(Call call)
        {
            cVendorExceptionLogMessage entry;
            try
            {
                entry = JsonConvert.DeserializeObject<cVendorExceptionLogMessage>(call.Body);
            }
            catch (JsonException ex)
            {
                throw new ApiException(400, "Body is not a log message: " + ex.Message);
            }

            if (entry == null)
            {
                throw new ApiException(400, "Empty log message");
            }

            _loggedErrors.Add(entry);
            Console.WriteLine("Vendor error #{0} ({1}, {2}, major version {3}): {4}",
                _loggedErrors.Count, entry.vendor_key, entry.client_os, entry.major_version, entry.exception_message);
            return null;
        }

        // E20: the flag comes in the query ("True"/"False") and again in the body
        private string SaveBusinessProcessingOption(Call call)
        {
            bool useLegacy;
            if (!bool.TryParse(call.Get("useLegacy"), out useLegacy))
            {
                JObject body = ParseBody(call) as JObject;
                if (body == null || !bool.TryParse((string)body["useLegacy"], out useLegacy))
                {
                    throw new ApiException(400, "Missing useLegacy");
                }
            }

            _data.UseLegacyBusinessProcessing = useLegacy;
            return null;
        }
    }
}
