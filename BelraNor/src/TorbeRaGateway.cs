/*
 * Talks to the TorbeRa web API over HTTP with WebClient and Json.NET. It logs in with a username,
 * password and fixed vendor key, then reads and writes users, repository links, change-set ids,
 * school data and settings, and posts error entries back to the server. The data methods hand a
 * lambda to DoWork, which holds a process-wide lock, supplies a cached or freshly fetched login
 * token, retries once after a WebException and logs whatever still fails, so their callers get
 * null, empty lists, zero or the method's starting value instead of an exception. Login state and
 * time-zone data are static and shared by every instance. Dates sent to the server go through
 * ConvertToTorbeRaTime, which uses the UTC offset and zone id that GetSchoolContext stores; the
 * UtcTimeOffset and TorbeRaTimeZone properties call IntegrationManager.EnsureSchoolContextLoaded
 * while those are still unset.
 */
using ADODB;
using clBLL.nP3Engine;
using clBLL.nSchool;
using clBLL.nSchoolInfo;
using clBLL.nSecurity;
using clBLL.nSync;
using clBLL.nUserManagement;
using clDAL;
using clDAL.nLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Net.Http;
using System.Linq;
using System.Configuration;
using BelraNor.Shell.ReviewChanges;

namespace BelraNor
{
    /// <summary>
    /// Instances differ only in credentials and base URL. The login cache, the lock and the
    /// time-zone data are static, so all instances in the process share one cache slot and take
    /// turns through the same lock.
    /// </summary>
    internal class TorbeRaGateway
    {
        /// <summary>
        /// This is a plain public delegate field rather than an event, so outside code can assign
        /// or clear it outright. GetAllUsers is the only method here that raises it, through
        /// NotifyProgress.
        /// </summary>
        public EventHandler<IntegrationManagerProgressEventArgs> OnProgress;
        private readonly string _whUsername;
        private readonly string _whPassword;
        private readonly string _whUrl;
        /// <summary>
        /// Sent as "vendorkey" on login, on the integration status check, on repository posts and
        /// on error logging.
        /// </summary>
        internal const string VENDORKEY = "whplugin";
        /// <summary>
        /// Holds the site/username/password string of the login stored in _loginContextCache.
        /// DoWork reuses the cached context only when the calling instance builds the same string,
        /// so changing any of the three forces a new login.
        /// </summary>
        private static string _loginContextCacheKey;
        private static LoginContext _loginContextCache;
        private static object _lock = new object();
        /// <summary>
        /// UTC minus the remote server's clock, set by GetSchoolContext. While it is null,
        /// UtcTimeOffset falls back to this machine's own offset.
        /// </summary>
        private static TimeSpan? _utcTimeOffset;
        /// <summary>
        /// Windows time-zone id reported by the school context, read by ConvertToTorbeRaTime
        /// through TorbeRaTimeZone.
        /// </summary>
        private static string _torbeRaTimeZone;

        public void NotifyProgress(IntegrationPhase phase, int index, int totalCount, string description)
        {
            // Copying the delegate first means a listener cleared by another thread between the
            // null check and the call cannot cause a NullReferenceException.
            var progressListener = OnProgress;
            if (progressListener != null)
            {
                // Listeners always receive a null sender, so they must rely on the event arguments
                // alone.
                progressListener(null, new IntegrationManagerProgressEventArgs(phase, index, totalCount, description));
            }
        }

        public TorbeRaGateway(string whUsername, string whPassword, string whUrl)
        {
            // ServicePointManager.SecurityProtocol is process-wide, so creating any gateway sets
            // TLS 1.2 for every later ServicePointManager-based connection in the process, not
            // just this class's.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            _whUsername = whUsername;
            _whPassword = whPassword;

            // A non-empty BelraNor_TorbeRaURL app setting takes precedence over the whUrl
            // argument, which is only used when the setting is missing or empty.
            _whUrl = ConfigurationManager.AppSettings["BelraNor_TorbeRaURL"];
            if (string.IsNullOrEmpty(_whUrl))
            {
                _whUrl = whUrl;
            }

            if (!string.IsNullOrEmpty(_whUrl))
            {
                // Trailing slashes are removed because every request is built as "{0}/api/...".
                // For example, "site/" becomes "site", which avoids a double slash.
                _whUrl = _whUrl.TrimEnd('/');
            }
        }

        /// <summary>
        /// Posts the credentials and vendor key as JSON to the login endpoint and returns the
        /// parsed LoginContext. It returns null when no base URL is set. It is called only from
        /// DoWork, under the lock.
        /// </summary>
        private LoginContext GetLoginContext()
        {
            LoginContext _return = null;

            if (!string.IsNullOrEmpty(_whUrl))
            {
                string url = string.Format("{0}/api/authentication/login", _whUrl);
                dynamic data = new JObject();
                data.username = _whUsername;
                data.password = _whPassword;
                data.vendorkey = TorbeRaGateway.VENDORKEY;

                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("user-agent", GetUserAgent());
                    string result = string.Empty;
                    try
                    {
                        // The body is the JObject's JSON text, so it carries exactly the three
                        // properties username, password and vendorkey.
                        byte[] postData = Encoding.UTF8.GetBytes(data.ToString());
                        client.Headers.Add("Content-Type", "application/json");
                        byte[] logonResponseData = client.UploadData(url, "POST", postData);
                        if (logonResponseData != null)
                        {
                            result = Encoding.Default.GetString(logonResponseData);
                        }
                    }
                    catch
                    { }
                    // Any failure of the request is swallowed above, which leaves result empty.
                    // That empty string still reaches DeserializeJson, which throws an
                    // ApplicationException only if Json.NET fails to read it.
                    _return = DeserializeJson<LoginContext>(result);
                }
            }

            return _return;
        }

        /// <summary>
        /// Checks the integration status anonymously, using just the vendor key and no token. It
        /// does not go through DoWork, so it takes no lock and performs no retry, and a failed
        /// request is swallowed.
        /// </summary>
        public ConnectionStatus IsIntegrationEnabled()
        {
            var _return = ConnectionStatus.NotEnabled;

            string url = string.Format("{0}/api/Integration/Status/?vendorkey={1}", _whUrl, TorbeRaGateway.VENDORKEY);

            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers.Add("user-agent", GetUserAgent());
                string result = string.Empty;
                try
                {
                    result = client.DownloadString(url);
                }
                catch
                { }

                if (!string.IsNullOrWhiteSpace(result))
                {
                    // Values are read with bool.Parse on their ToString text, so "enabled" and
                    // "installed" must hold true or false. JSON booleans come through as "True" or
                    // "False", which bool.Parse accepts.
                    Dictionary<string, object> integrationStatus = DeserializeJson<Dictionary<string, object>>(result);
                    if (integrationStatus != null)
                    {
                        // A body that parses but has no true "enabled" value leaves the status at
                        // NotEnabled unless "installed" is present and false.
                        if (integrationStatus.ContainsKey("enabled") && bool.Parse(integrationStatus["enabled"].ToString()))
                            _return = ConnectionStatus.Ready;
                        else if (integrationStatus.ContainsKey("installed") && !bool.Parse(integrationStatus["installed"].ToString()))
                            _return = ConnectionStatus.NotInstalled;
                    }
                }
                else
                    _return = ConnectionStatus.Ready;
            }

            return _return;
        }

        /// <summary>
        /// Returns NoLoginContext unless a usable login exists, and otherwise returns whatever
        /// IsIntegrationEnabled reports.
        /// </summary>
        public ConnectionStatus ValidateConnection()
        {
            bool valid = false;

            DoWork((loginContext) =>
            {
                // The lambda makes no request; it only inspects the context that DoWork supplies.
                // If login fails, DoWork never calls the lambda, so valid stays false.
                valid = loginContext != null &&
                    !string.IsNullOrEmpty(loginContext.Token) &&
                    loginContext.UserId > 0;
            }
                );

            if (!valid)
                return ConnectionStatus.NoLoginContext;

            return this.IsIntegrationEnabled();
        }

        /// <summary>
        /// Runs one unit of work with a login context. It uses the cached context when the cache
        /// key matches, and logs in otherwise. After a WebException it logs in again and repeats
        /// the work once. Anything that escapes is logged, never rethrown, so callers detect
        /// failure only through the values their lambda did or did not set.
        /// </summary>
        private void DoWork(DoWorkDelegate work)
        {
            try
            {
                // The lock is static and is held for the whole request, including the work itself,
                // so all gateway calls in the process run one at a time.
                lock (_lock)
                {
                    var keyForNewLogin = string.Format("site={0}&username={1}&password={2}", _whUrl, _whUsername, _whPassword);
                    var useCachedValue = TorbeRaGateway._loginContextCache != null && string.Equals(TorbeRaGateway._loginContextCacheKey, keyForNewLogin);

                    // A null cache never matches, so a failed login is retried on the next call
                    // instead of being remembered.
                    var loginContext = useCachedValue ? TorbeRaGateway._loginContextCache : GetLoginContext();
                    if (loginContext != null)
                    {
                        try
                        {
                            work(loginContext);
                        }
                        catch (WebException)
                        {
                            // our cached login context might be expired; try fetching a new one
                            loginContext = GetLoginContext();
                            if (loginContext != null)
                            {
                                // The retry runs the same lambda from the start, so the lambda
                                // must tolerate running twice; GetAllUsers, for example, appends
                                // to an outer list. If the retry throws, or the first run throws
                                // anything other than a WebException, control jumps to the outer
                                // catch and skips the cache update below.
                                work(loginContext);
                            }
                        }
                    }

                    // The context stored here can be null when login failed. The next call then
                    // fails the non-null test and logs in again.
                    TorbeRaGateway._loginContextCacheKey = keyForNewLogin;
                    TorbeRaGateway._loginContextCache = loginContext;
                }
            }
            catch (Exception ex)
            {
                // Only the message and exception are logged. Results the lambda gathered before
                // failing stay in the caller's variables, which can leave GetAllUsers with a
                // partial list.
                CommonLog.Log_EventLog(ex.Message, ex, EventLogEntryType.Error);
            }
        }

        private static T DeserializeJson<T>(string json_data)
        {
            return DeserializeJson<T>(json_data, new JsonSerializerSettings());
        }

        /// <summary>
        /// Wraps any Json.NET failure in an ApplicationException. The message says "No server
        /// response" when the input was null or empty, and otherwise includes the raw text.
        /// </summary>
        private static T DeserializeJson<T>(string json_data, JsonSerializerSettings settings)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json_data, settings);
            }
            catch (Exception ex)
            {
                if (string.IsNullOrEmpty(json_data))
                {
                    throw new ApplicationException("No server response", ex);
                }

                // At most the first 500 characters are quoted. A 2000-character HTML error page
                // contributes its first 500 characters; a 40-character body is quoted whole.
                throw new ApplicationException(
                    string.Format("Unexpected server response:{0}{1}",
                        Environment.NewLine,
                        json_data.Substring(0, Math.Min(json_data.Length, 500))),
                    ex);
            }
        }

        /// <summary>
        /// Downloads users page by page, then removes duplicate user_ids and, when a record cap is
        /// configured, sorts the list and trims it to that cap.
        /// </summary>
        public List<UserExtendedSync> GetAllUsers()
        {
            int maxRecords = GetMaxRecordCount();

            List<UserExtendedSync> users = new List<UserExtendedSync>();
            DoWork((loginContext) =>
            {
                // The role filter is read from PluginMain.RoleSettings.IncludedRoleList, and the
                // token travels in the query string as t.
                string url = string.Format("{0}/api/user/UserFullSync/?baseRoleId={1}&t={2}", _whUrl, PluginMain.RoleSettings.IncludedRoleList, loginContext.Token);
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("user-agent", GetUserAgent());
                    JsonSerializerSettings settings = new JsonSerializerSettings() { };
                    settings.Converters.Add(new JsonDateTimeConverter());

                    // The marker is null for the first page. After each page it becomes the
                    // highest user_id gathered so far and is sent as &marker= on the next request.
                    int? marker = null;
                    string result;

                    clBLL.nSync.FullSync fullSync = null;
                    // The loop ends after an empty body, a page with no users, an invalid or
                    // repeated marker, or once users.Count reaches TotalRecords or exceeds
                    // maxRecords. With maxRecords 100 and 60-user pages, it stops at 120 users and
                    // the Take below cuts the list to 100.
                    do
                    {
                        // this notification is actually 1 behind since we increment marker after results are added, but we want this BEFORE we start waiting for results
                        if (marker != null && fullSync != null)
                        {
                            // Progress is skipped on the first pass because TotalRecords is not
                            // known until a page has been parsed.
                            this.NotifyProgress(IntegrationPhase.DownloadingTorbeRaData, users.Count, fullSync.TotalRecords, string.Empty);
                        }

                        result = client.DownloadString(url + (marker == null ? "" : "&marker=" + marker));

                        if (!string.IsNullOrEmpty(result))
                        {
                            fullSync = DeserializeJson<FullSync>(result, settings);
                            if (fullSync == null || fullSync.Users == null || fullSync.Users.Count <= 0)
                                break;
                            users.AddRange(fullSync.Users);

                            // This sorts all accumulated users, not just the last page, so the
                            // marker cannot move backwards. Nullable ids sort first, so a null
                            // appears here only if every id is null.
                            var newMarker = users.OrderBy(u => u.user_id).Last().user_id;
                            if (!newMarker.HasValue || newMarker <= 0 || marker == newMarker)
                                break; // if the last user_id is null or less than or equal to zero, this is an error so we should not continue and end up in an infinate loop
                            marker = newMarker;
                        }

                        // break out if we have all users (or enough users to satisfy the maxRecords)
                    } while (!string.IsNullOrEmpty(result) && fullSync != null && (fullSync.TotalRecords > users.Count && users.Count <= maxRecords));
                }
            }
                );

            // The dedupe also absorbs pages that DoWork's retry downloads a second time, since the
            // retry starts again with a null marker while appending to the same list.
            List<UserExtendedSync> filteredUsers = TorbeRaGateway.FilterUsers(users);

            // Int32.MaxValue means no BelraNor_InitialPullMaxRecords setting, and then the server
            // order is kept.
            if (maxRecords != Int32.MaxValue)
            {
                // Sorting before Take decides which users survive the cut, and
                // IntegrationManager.CompareUserExtendedSync defines that order.
                filteredUsers.Sort(IntegrationManager.CompareUserExtendedSync);
                filteredUsers = filteredUsers.Take(maxRecords).ToList();
            }

            return filteredUsers;
        }

        /// <summary>
        /// Returns the parsed app setting, or Int32.MaxValue when it is missing or not an integer.
        /// A parsed 0 stops GetAllUsers after one page and makes Take return an empty list.
        /// </summary>
        private static int GetMaxRecordCount()
        {
            int maxRecordsFromAppConfig;
            string maxRecordsText = ConfigurationManager.AppSettings["BelraNor_InitialPullMaxRecords"];
            if (!string.IsNullOrEmpty(maxRecordsText))
            {
                if (int.TryParse(maxRecordsText, out maxRecordsFromAppConfig))
                {
                    return maxRecordsFromAppConfig;
                }
            }

            return Int32.MaxValue;
        }

        public List<UserExtendedSync> GetChangedUsers(DateTimeOffset lastSyncDate)
        {
            List<UserExtendedSync> changedUsers = null;

            DoWork((loginContext) =>
            {
                // Both dates are converted to remote time and sent as date only. The end date is a
                // month past the current local time, so the range does not stop at today.
                string url = string.Format("{0}/api/user/userchanged/?startdate={1}&enddate={2}&baseRoleId={3}&t={4}",
                        _whUrl,
                        ConvertToTorbeRaTime(lastSyncDate).ToString("yyyy-MM-dd"),
                        ConvertToTorbeRaTime(DateTime.Now.AddMonths(1)).ToString("yyyy-MM-dd"),
                        PluginMain.RoleSettings.IncludedRoleList,
                        loginContext.Token
                    );

                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("user-agent", GetUserAgent());
                    string result = client.DownloadString(url);
                    JsonSerializerSettings settings = new JsonSerializerSettings() { };
                    settings.Converters.Add(new JsonDateTimeConverter());
                    changedUsers = DeserializeJson<List<UserExtendedSync>>(result, settings);
                }
            }
                );

            if (changedUsers == null)
            {
                changedUsers = new List<UserExtendedSync>();
            }

            // A failed call yields an empty list, and duplicates by user_id are dropped as in
            // GetAllUsers.
            return TorbeRaGateway.FilterUsers(changedUsers);
        }

        /// <summary>
        /// Returns the server's list of linked users, or an empty list when the call fails or the
        /// body deserializes to null.
        /// </summary>
        public List<UserExtendedSyncLink> GetLinkedUsers()
        {
            List<UserExtendedSyncLink> linkedUsers = null;

            DoWork((loginContext) =>
            {
                string url = string.Format("{0}/api/user/userlinked/?t={1}", _whUrl, loginContext.Token);

                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("user-agent", GetUserAgent());
                    string result = client.DownloadString(url);
                    linkedUsers = DeserializeJson<List<UserExtendedSyncLink>>(result);
                }
            }
                );

            if (linkedUsers == null)
            {
                linkedUsers = new List<UserExtendedSyncLink>();
            }

            return linkedUsers;
        }

        /// <summary>
        /// Posts repository links and returns the number parsed from the response's Message
        /// property. It returns 0 when the call fails or DoWork never runs the lambda.
        /// </summary>
        public int UpdateRepositoryItems(List<RepositoryItem> data, DateTimeOffset lastSyncDate)
        {
            int _return = 0;

            // only send values with an ExternalId
            data = data.Where(d => !string.IsNullOrEmpty(d.ExternalId)).ToList();

            // set the LastSync date on users to the sync date we started with
            // this is used to avoid changes to Torbera from being considered newer than our sync date
            var lastSyncDateInLocalTime = ConvertToTorbeRaTime(lastSyncDate);
            // This sets LastSyncDate on the caller's own objects, not on copies. Only items with
            // ObjectType User are touched.
            foreach (RepositoryItem i in data)
            {
                // Other object types keep whatever LastSyncDate they already had.
                if (i.ObjectType == (int)RepositoryItem.ObjectTypes.User)
                {
                    i.LastSyncDate = lastSyncDateInLocalTime;
                }
            }

            DoWork((loginContext) =>
            {
                // Null properties are left out of the posted JSON, so fields the caller never set
                // are not sent at all.
                JsonSerializerSettings settings = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };
                settings.Converters.Add(new JsonDateTimeConverter());
                string url = string.Format("{0}/api/repository/repositoryitems/?t={1}&vendorkey={2}", _whUrl, loginContext.Token, TorbeRaGateway.VENDORKEY);
                using (WebClient client = new WebClient())
                {
                    string postData = string.Empty;
                    postData = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.None, settings);

                    // Convert to JSON
                    byte[] postArray = Encoding.ASCII.GetBytes(postData);

                    client.Headers.Add("Content-Type", "application/json");
                    client.Headers.Add("user-agent", GetUserAgent());

                    // Post
                    byte[] responseArray = client.UploadData(url, "POST", postArray);

                    // Response
                    if (responseArray != null)
                    {
                        JObject jobj = JObject.Parse(Encoding.Default.GetString(responseArray));
                        // Convert.ToInt32 of a null string gives 0, so a response without Message
                        // also returns 0. A non-numeric Message throws, and DoWork logs it.
                        _return = Convert.ToInt32((string)jobj.SelectToken("Message"));
                    }
                }
            }
            );

            return _return;
        }

        /// <summary>
        /// Replaces a user's link with a throwaway external id on the same endpoint that
        /// UpdateRepositoryItems uses. The response is ignored.
        /// </summary>
        public void UnlinkRecord(int userId)
        {
            List<RepositoryItem> data = new List<RepositoryItem>();
            // A new Guid is appended each time, so every unlink writes a distinct external id. The
            // "!UNLINKED!" prefix keeps it recognisable.
            data.Add(new RepositoryItem() { InternalId = userId, ExternalId = "!UNLINKED!" + Guid.NewGuid().ToString(), ObjectType = (int)RepositoryItem.ObjectTypes.User });

            DoWork((loginContext) =>
            {
                JsonSerializerSettings settings = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };
                settings.Converters.Add(new JsonDateTimeConverter());
                string url = string.Format("{0}/api/repository/repositoryitems/?t={1}&vendorkey={2}", _whUrl, loginContext.Token, TorbeRaGateway.VENDORKEY);
                using (WebClient client = new WebClient())
                {
                    string postData = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.None, settings);

                    // Convert to JSON
                    byte[] postArray = Encoding.ASCII.GetBytes(postData);

                    client.Headers.Add("Content-Type", "application/json");
                    client.Headers.Add("user-agent", GetUserAgent());

                    // Post
                    client.UploadData(url, "POST", postArray);
                }
            }
            );
        }

        /// <summary>
        /// Fetches one user with relationships included. It returns null for an empty body or a
        /// failed call.
        /// </summary>
        public UserExtendedSync GetUserById(int userId)
        {
            UserExtendedSync user = null;
            DoWork((loginContext) =>
            {
                string url = string.Format("{0}/api/user/extended/{1}?t={2}&format=json&relationship=true", _whUrl, userId, loginContext.Token);
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("user-agent", GetUserAgent());
                    string result = client.DownloadString(url);
                    if (!string.IsNullOrEmpty(result))
                    {
                        JsonSerializerSettings settings = new JsonSerializerSettings() { };
                        settings.Converters.Add(new JsonDateTimeConverter());
                        user = DeserializeJson<UserExtendedSync>(result, settings);
                    }
                }
            }
            );

            return user;
        }

        public UserExtendedSync GetUserByVendorExternalId(string vendorExternalId)
        {
            UserExtendedSync user = null;
            DoWork(loginContext => 
            {
                // The external id is URL-encoded, so characters such as & or spaces do not break
                // the query string.
                var url = string.Format("{0}/api/user/UserByExternalId/?externalId={1}&t={2}&format=json", 
                    _whUrl, WebUtility.UrlEncode(vendorExternalId), loginContext.Token);
                using (WebClient client = new WebClient()) 
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("user-agent", GetUserAgent());
                    string result = client.DownloadString(url);
                    if (!string.IsNullOrEmpty(result))
                    {
                        JsonSerializerSettings settings = new JsonSerializerSettings() { };
                        settings.Converters.Add(new JsonDateTimeConverter());
                        List<UserExtendedSync> exts = DeserializeJson<List<UserExtendedSync>>(result, settings);
                        // The server answers with a list. Only its first entry is returned, and
                        // null is returned when the list is empty.
                        user = exts.FirstOrDefault();
                    }
                }
            });
            return user;
        }

        /// <summary>
        /// Yields the cached UTC-minus-server offset once GetSchoolContext has run. Otherwise it
        /// yields this machine's UTC-minus-local offset.
        /// </summary>
        private static TimeSpan UtcTimeOffset
        {
            get
            {
                // if the time zone hasn't been set yet, try to query it
                if (!_utcTimeOffset.HasValue)
                {
                    IntegrationManager.EnsureSchoolContextLoaded();
                }

                // if we have it this time, return it, otherwise we'll use the local timezone and accept the risk
                if (_utcTimeOffset.HasValue)
                {
                    return _utcTimeOffset.Value;
                }
                else
                {
                    DateTime instance = DateTime.Now;
                    // Here UTC is the later time in western zones. At local 10:00 in a UTC-5 zone,
                    // UTC is 15:00, giving +5 hours.
                    return instance.ToUniversalTime().Subtract(instance);
                }
            }
        }

        /// <summary>
        /// Returns the stored zone id after a single attempt to load the school context. It may
        /// still be null or empty, and ConvertToTorbeRaTime then skips its daylight-saving
        /// adjustment.
        /// </summary>
        private static string TorbeRaTimeZone
        {
            get
            {
                // if the time zone hasn't been set yet, try to query it
                if (string.IsNullOrEmpty(_torbeRaTimeZone))
                {
                    IntegrationManager.EnsureSchoolContextLoaded();
                }

                return _torbeRaTimeZone;
            }
        }

        /// <summary>
        /// Fetches the school context without a token and outside DoWork. It takes no lock,
        /// performs no retry and catches nothing, so request and parse errors reach the caller. On
        /// success it records the server's UTC offset and time-zone id for ConvertToTorbeRaTime.
        /// </summary>
        public SchoolContext GetSchoolContext()
        {
            SchoolContext schoolContext = null;

            if (!string.IsNullOrEmpty(_whUrl))
            {
                string url = string.Format("{0}/api/webapp/schoolcontext?forceRefresh=true", _whUrl);

                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("user-agent", GetUserAgent());
                    string result = client.DownloadString(url);

                    // The capture time is taken right after the download and is compared against
                    // the server's reported clock to derive the offset.
                    var utcCaptureTime = DateTime.UtcNow;

                    // NOTE: the Api is configured to hit a SQL Server 2005 database which does not have a DateTime2, so the context contains local times without any UTC conversion
                    // this behavior may change in the future, in which case we will have to remove this call to double-convert the resulting SchoolContext
                    schoolContext = GetSchoolContextFromJson(result, null);
                    // The second pass hands the first result to JsonDateTimeConverter, so the
                    // dates in the returned context are read with that context available.
                    schoolContext = GetSchoolContextFromJson(result, schoolContext);

                    if (schoolContext != null)
                    {
                        // determine the time zone information (based on the converted server time)
                        if (schoolContext.SchoolInfo.ServerDateTime != null)
                        {
                            // The offset is UTC minus server time. If UTC is 15:00 and the server
                            // reports 10:00, the stored offset is +5 hours.
                            _utcTimeOffset = utcCaptureTime.Subtract(schoolContext.SchoolInfo.ServerDateTime.Value);
                        }

                        _torbeRaTimeZone = schoolContext.SchoolInfo.Timezone;
                    }
                }
            }

            return schoolContext;
        }

        private static SchoolContext GetSchoolContextFromJson(string json_data, SchoolContext schoolContext)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings() { };
            // The context argument is null on the first pass and the first pass's result on the
            // second.
            settings.Converters.Add(new JsonDateTimeConverter(schoolContext));
            settings.ContractResolver = new SchoolContextContractResolver();
            return DeserializeJson<SchoolContext>(json_data, settings);
        }

        /// <summary>
        /// Shape of the LastChangeSetId response. The field name matches the JSON property, and a
        /// null value means the server has no stored id.
        /// </summary>
        public class LastChangeSetData
        {
            public Guid? lastChangeSetId;
        }

        /// <summary>
        /// Returns the school name, or an empty string when the call fails or the server answers
        /// with an empty object.
        /// </summary>
        public string GetSchoolName()
        {
            string schoolName = string.Empty;

            DoWork((loginContext) =>
            {
                string url = string.Format("{0}/api/ConnectRE/SchoolName/?t={1}", _whUrl, loginContext.Token);

                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("user-agent", GetUserAgent());
                    string result = client.DownloadString(url);
                    // The server returns "{}" when it has no name. That cannot deserialize to a
                    // string, so it is checked first.
                    if (result != "{}")
                    {
                        schoolName = DeserializeJson<string>(result);
                    }
                }
            }
            );

            return schoolName;
        }

        /// <summary>
        /// Returns the server's school years, or an empty list on failure.
        /// </summary>
        public List<SchoolYear> GetSchoolYears()
        {
            List<SchoolYear> schoolYears = null;

            DoWork((loginContext) =>
            {
                string url = string.Format("{0}/api/SchoolInfo/AllSchoolYears/?&t={1}", _whUrl, loginContext.Token);

                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("user-agent", GetUserAgent());
                    string result = client.DownloadString(url);
                    JsonSerializerSettings settings = new JsonSerializerSettings() { };
                    settings.Converters.Add(new JsonDateTimeConverter());
                    schoolYears = DeserializeJson<List<SchoolYear>>(result, settings);
                }
            }
            );

            if (schoolYears == null)
            {
                schoolYears = new List<SchoolYear>();
            }

            return schoolYears;
        }

        /// <summary>
        /// Returns the server's grade levels, or an empty list on failure.
        /// </summary>
        public List<GradeLevel> GetGradeLevels()
        {
            List<GradeLevel> gradeLevels = null;

            DoWork((loginContext) =>
            {
                string url = string.Format("{0}/api/SchoolInfo/GradeLevel/?&t={1}", _whUrl, loginContext.Token);

                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("user-agent", GetUserAgent());
                    string result = client.DownloadString(url);
                    JsonSerializerSettings settings = new JsonSerializerSettings() { };
                    settings.Converters.Add(new JsonDateTimeConverter());
                    gradeLevels = DeserializeJson<List<GradeLevel>>(result, settings);
                }
            }
            );

            if (gradeLevels == null)
            {
                gradeLevels = new List<GradeLevel>();
            }

            return gradeLevels;
        }

        /// <summary>
        /// Returns false only when the server holds a change-set id that PluginMain.ChangeSetIndex
        /// does not contain. A missing or empty id, and a failed call, all return true.
        /// </summary>
        public bool ValidateLinks()
        {
            bool valid = true;

            DoWork((loginContext) =>
            {
                string url = string.Format("{0}/api/ConnectRE/LastChangeSetId?t={1}", _whUrl, loginContext.Token);

                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("user-agent", GetUserAgent());
                    string result = client.DownloadString(url);
                    LastChangeSetData changeSetData = DeserializeJson<LastChangeSetData>(result);
                    // Guid.Empty is treated like null, so a server that has never saved an id
                    // counts as in sync.
                    if (changeSetData.lastChangeSetId != null &&
                        changeSetData.lastChangeSetId != System.Guid.Empty &&
                        !PluginMain.ChangeSetIndex.ChangeSets.Any(r => r.ID == changeSetData.lastChangeSetId)
                        )
                    {
                        // the Guid in the database does not exist in our change set index, we are out of sync!
                        valid = false;
                    }
                }
            }
            );

            return valid;
        }

        /// <summary>
        /// Stores the given change-set id on the server; ValidateLinks later compares it against
        /// the local index.
        /// </summary>
        public void SaveLastChangeSetId(Guid lastChangeSetId)
        {
            DoWork((loginContext) =>
            {
                string url = string.Format("{0}/api/ConnectRE/LastChangeSetId?t={1}", _whUrl, loginContext.Token);
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("user-agent", GetUserAgent());
                    client.Headers.Add("Content-Type", "application/json");

                    // Guid.ToString() gives the hyphenated 36-character form inside the body.
                    byte[] data = Encoding.ASCII.GetBytes("{ lastChangeSetId: \"" + lastChangeSetId.ToString() + "\"}");

                    client.UploadData(url, "POST", data);
                }
            }
            );
        }

        /// <summary>
        /// Asks the server to delete invalid links relative to a cutoff date and returns the user
        /// ids it reports. The result is an empty list when nothing comes back or the call fails.
        /// </summary>
        public List<int> DeleteInvalidLinks(DateTimeOffset? lastLinkCreationDate)
        {
            if (lastLinkCreationDate == null)
            {
                // A missing date becomes 1900-01-01, parsed with this machine's offset, so the
                // cutoff lies before any realistic link.
                lastLinkCreationDate = DateTimeOffset.Parse("1900-01-01");
            }

            // accept all linked users
            lastLinkCreationDate = lastLinkCreationDate.Value.AddMinutes(1);

            List<int> invalidIds = null;

            DoWork((loginContext) =>
            {
                // The cutoff is sent as DateTime.Ticks of the remote-time value, which counts
                // 100-nanosecond units since 0001-01-01.
                string url = string.Format("{0}/api/ConnectRE/ConnectRELinksInvalidDelete/?ticks={1}&t={2}", _whUrl, ConvertToTorbeRaTime(lastLinkCreationDate.Value).Ticks, loginContext.Token);
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("user-agent", GetUserAgent());
                    client.Headers.Add("Content-Type", "application/json");

                    // The POST carries an empty body; everything the server needs is in the query
                    // string.
                    byte[] responseArray = client.UploadData(url, "POST", new byte[0]);

                    if (responseArray != null)
                    {
                        invalidIds = DeserializeJson<List<int>>(Encoding.Default.GetString(responseArray));
                    }
                }
            }
            );

            if (invalidIds == null)
            {
                invalidIds = new List<int>();
            }

            return invalidIds;
        }

        /// <summary>
        /// Passes both role-id strings to the server unchanged and returns the ids it lists, or an
        /// empty list on failure.
        /// </summary>
        public List<int> GetNewMatchingCandidates(string originalBaseRoleIds, string newBaseRoleIds)
        {
            List<int> ids = null;

            DoWork((loginContext) =>
            {
                string url = string.Format("{0}/api/ConnectRE/GetNewMatchingCandidates/?originalBaseRoleIds={1}&newBaseRoleIds={2}&t={3}", _whUrl, originalBaseRoleIds, newBaseRoleIds, loginContext.Token);

                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("user-agent", GetUserAgent());
                    string result = client.DownloadString(url);
                    ids = DeserializeJson<List<int>>(result);
                }
            }
            );

            if (ids == null)
            {
                ids = new List<int>();
            }

            return ids;
        }

        public List<int> GetUnlinkedSpouses(DateTimeOffset lastSyncDate)
        {
            List<int> ids = null;

            DoWork((loginContext) =>
            {
                // Only the date part of the remote-time value is sent, so the time of day in
                // lastSyncDate has no effect.
                string url = string.Format("{0}/api/ConnectRE/GetUnlinkedSpouses/?lastSyncDate={1}&t={2}", _whUrl, ConvertToTorbeRaTime(lastSyncDate).ToString("yyyy-MM-dd"), loginContext.Token);

                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("user-agent", GetUserAgent());
                    string result = client.DownloadString(url);
                    ids = DeserializeJson<List<int>>(result);
                }
            }
            );

            if (ids == null)
            {
                ids = new List<int>();
            }

            return ids;
        }

        /// <summary>
        /// Reading the response into a HashSet collapses repeated ids and gives constant-time
        /// membership checks to callers.
        /// </summary>
        public HashSet<int> GetEnrolledUsers()
        {
            HashSet<int> ids = null;

            DoWork((loginContext) =>
            {
                string url = string.Format("{0}/api/ConnectRE/GetEnrolledUsers/?t={1}", _whUrl, loginContext.Token);

                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("user-agent", GetUserAgent());
                    string result = client.DownloadString(url);
                    ids = DeserializeJson<HashSet<int>>(result);
                }
            }
            );

            if (ids == null)
            {
                ids = new HashSet<int>();
            }

            return ids;
        }

        /// <summary>
        /// Posts a vendor error entry with null fields omitted. A null entry sends nothing, and a
        /// failure is only logged locally by DoWork.
        /// </summary>
        public void LogError(cVendorExceptionLogMessage logEntry)
        {
            if (logEntry != null)
            {
                DoWork((loginContext) =>
                {
                    JsonSerializerSettings settings = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };
                    settings.Converters.Add(new JsonDateTimeConverter());
                    string url = string.Format("{0}/api/WebApp/LogVendorError/?t={1}&vendorkey={2}", _whUrl, loginContext.Token, TorbeRaGateway.VENDORKEY);
                    using (WebClient client = new WebClient())
                    {
                        string postData = string.Empty;
                        postData = JsonConvert.SerializeObject(logEntry, Newtonsoft.Json.Formatting.None, settings);

                        // Convert to JSON
                        byte[] postArray = Encoding.ASCII.GetBytes(postData);

                        client.Headers.Add("Content-Type", "application/json");
                        client.Headers.Add("user-agent", GetUserAgent());

                        // Post
                        client.UploadData(url, "POST", postArray);
                    }
                }
                );
            }
        }

        public void SaveBusinessProcessingOption(bool useLegacy)
        {
            DoWork((loginContext) =>
            {
                // bool formats as "True" or "False" in both the query string and the body.
                string url = string.Format("{0}/api/ConnectRE/ConnectREBusinessProcessingOption/?useLegacy={1}&t={2}", _whUrl, useLegacy, loginContext.Token);
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("user-agent", GetUserAgent());
                    client.Headers.Add("Content-Type", "application/json");

                    byte[] data = Encoding.ASCII.GetBytes("{ useLegacy: \"" + useLegacy.ToString() + "\"}");

                    client.UploadData(url, "POST", data);
                }
            }
            );
        }

        /// <summary>
        /// Returns the stored option. It returns false when the call fails, because useLegacy
        /// starts as false.
        /// </summary>
        public bool GetBusinessProcessingOption()
        {
            bool useLegacy = false;

            DoWork((loginContext) =>
            {
                string url = string.Format("{0}/api/ConnectRE/ConnectREBusinessProcessingOption/?t={1}", _whUrl, loginContext.Token);

                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("user-agent", GetUserAgent());
                    string result = client.DownloadString(url);
                    useLegacy = DeserializeJson<bool>(result);
                }
            }
            );

            return useLegacy;
        }

        internal static List<UserExtendedSync> FilterUsers(List<UserExtendedSync> users)
        {
            // Keeps the first user for each user_id in encounter order, and users with a null id
            // share one group. For example, ids 5, 3, 5, null, null become 5, 3, null.
            return users.GroupBy(r => r.user_id).Select(r => r.First()).ToList();
        }

        /// <summary>
        /// Maps an instant to the wall-clock time on the remote server. It first corrects for any
        /// daylight-saving difference between now and d in the remote zone, then converts d to UTC
        /// and subtracts the stored offset.
        /// </summary>
        internal static DateTime ConvertToTorbeRaTime(DateTimeOffset d)
        {
            // the value will already adjust by the CLR's perspective of our local timezone, and we need to account for TorbeRa telling us their configured time zone
            var torbeRaTimeZoneId = TorbeRaTimeZone;
            if (!string.IsNullOrEmpty(torbeRaTimeZoneId))
            {
                // An id unknown to this machine makes FindSystemTimeZoneById throw, which reaches
                // the caller or DoWork's log.
                var torbeRaTimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(torbeRaTimeZoneId);

                var srcIsDst = torbeRaTimeZoneInfo.IsDaylightSavingTime(DateTime.Now);
                var destIsDst = torbeRaTimeZoneInfo.IsDaylightSavingTime(d);
                // The offset was captured under the current daylight-saving state. With +5 hours
                // captured in summer and a winter d of 15:00Z, d first becomes 14:00Z and then
                // 09:00.
                if (srcIsDst && !destIsDst)
                {
                    d = d.AddHours(-1);
                }
                else if (!srcIsDst && destIsDst)
                {
                    d = d.AddHours(1);
                }
            }

            // now apply the offset
            return d.UtcDateTime.Subtract(UtcTimeOffset);
        }

        /// <summary>
        /// The user agent combines PluginMain.ProductName with this assembly's version and is sent
        /// on every request.
        /// </summary>
        private static string GetUserAgent()
        {
            return PluginMain.ProductName + " " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Ready and NotEnabled come from IsIntegrationEnabled, which can also report NotInstalled;
        /// NoLoginContext comes only from ValidateConnection.
        /// </summary>
        public enum ConnectionStatus
        {
            Ready,
            NoLoginContext,
            NotEnabled,
            NotInstalled
        }
        
        /// <summary>
        /// Signature of the work that DoWork runs, once per attempt, with a non-null login context.
        /// </summary>
        private delegate void DoWorkDelegate(LoginContext context);
    }
}
