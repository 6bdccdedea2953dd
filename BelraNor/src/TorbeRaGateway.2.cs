/*
 * Wraps a JSON web service for user sync, record linking and school information, using WebClient
 * and Newtonsoft.Json. Most public methods build a URL that carries the login token and hand a
 * lambda to DoWork, which takes one static lock, reuses or renews a static LoginContext, runs the
 * lambda, and retries once with a fresh login after a WebException. Any other failure inside
 * DoWork is written to the event log and swallowed, so callers see whatever the lambda had
 * assigned, and most list methods then swap a null for an empty collection. Dates sent to the
 * service go through ConvertToTorbeRaTime, which depends on the static offset and time zone that
 * GetSchoolContext fills in. GetLoginContext, IsIntegrationEnabled and GetSchoolContext call the
 * service without a token and outside DoWork.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using clBLL.nSchoolInfo;
using clBLL.nSecurity;
using clBLL.nSync;
using clBLL.nUserManagement;
using clDAL.nLog;

namespace BelraNor
{
  /// <summary>
  /// Gateway to the TorbeRa web service. Every call that needs a token goes through DoWork, which
  /// runs under one static lock and shares one cached login across all instances.
  /// </summary>
  internal class TorbeRaGateway
  {
    /// <summary>
    /// Sent in the login body and as a query parameter on the status, repository-item and
    /// vendor-error calls.
    /// </summary>
    internal const string VENDORKEY = "whplugin";

    /// <summary>
    /// IsIntegrationEnabled returns Ready, NotEnabled or NotInstalled; ValidateConnection can also
    /// return NoLoginContext.
    /// </summary>
    public enum ConnectionStatus
    {
      Ready,
      NoLoginContext,
      NotEnabled,
      NotInstalled
    }

    /// <summary>
    /// Public delegate field. Only GetAllUsers raises it, through NotifyProgress, and always with a
    /// null sender.
    /// </summary>
    public EventHandler<IntegrationManagerProgressEventArgs> OnProgress;
    public void NotifyProgress(IntegrationPhase phase, int index, int totalCount, string description)
    {
      // Copying to a local first means a handler removed on another thread between the null check
      // and the call cannot cause a NullReferenceException.
      var progess = OnProgress;
      if (progess != null)
        progess(null, new IntegrationManagerProgressEventArgs(phase, index, totalCount, description));
    }

    /// <summary>
    /// Per-instance credentials. Together with _whUrl they form the key that decides whether the
    /// shared cached login can be reused.
    /// </summary>
    private readonly string _whUsername;
    private readonly string _whPassword;
    private readonly string _whUrl;
    /// <summary>
    /// Static, so every instance shares one cached login. Both fields are read and written only
    /// inside DoWork under _lock.
    /// </summary>
    private static string _loginContextCacheKey;
    private static LoginContext _loginContextCache;

    /// <summary>
    /// Serializes every DoWork call across all instances, so token-based requests run one at a
    /// time, including their network time.
    /// </summary>
    private static object _lock = new object();

    /// <summary>
    /// The app setting BelraNor_TorbeRaURL takes precedence over the whUrl argument. Trailing
    /// slashes are trimmed so that "{0}/api/..." produces a single slash; a value ending in "//"
    /// loses both. Assigning SecurityProtocol replaces the process-wide setting with TLS 1.2 alone
    /// on every construction, which affects all later HTTP calls in the process.
    /// </summary>
    public TorbeRaGateway(string whUsername, string whPassword, string whUrl)
    {
      System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
      _whUsername = whUsername;
      _whPassword = whPassword;
      _whUrl = ConfigurationManager.AppSettings["BelraNor_TorbeRaURL"];
      if (string.IsNullOrEmpty(_whUrl))
        _whUrl = whUrl;
      if (! string.IsNullOrEmpty(_whUrl))
        _whUrl = _whUrl.TrimEnd('/');
    }

    /// <summary>
    /// Returns null without any request when no URL is set. Otherwise it posts username, password
    /// and vendor key as JSON. A failed upload is swallowed and leaves rawData empty, and that
    /// empty string still goes to DeserializeJson, whose exceptions are not caught here.
    /// </summary>
    private LoginContext GetLoginContext()
    {
      LoginContext context = null;

      if (! string.IsNullOrEmpty(_whUrl))
      {
        string address = string.Format("{0}/api/authentication/login", _whUrl);
        dynamic postData = new JObject();
        postData.username = _whUsername;
        postData.password = _whPassword;
        postData.vendorkey = TorbeRaGateway.VENDORKEY;
        using (WebClient client = new WebClient())
        {
          client.Encoding = System.Text.Encoding.UTF8;
          client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
          string rawData = string.Empty;
          try
          {
            byte[] dataToPost = Encoding.UTF8.GetBytes(postData.ToString());
            client.Headers.Add("Content-Type", "application/json");
            var data = client.UploadData(address, "POST", dataToPost);
            if (data != null)
              rawData = System.Text.Encoding.Default.GetString(data);
          }
          catch { }
          context = DeserializeJson<LoginContext>(rawData);
        }
      }

      return context;
    }

    /// <summary>
    /// Anonymous GET; it is not routed through DoWork. The status starts as NotEnabled, becomes
    /// Ready when "enabled" parses true, and becomes NotInstalled only when "enabled" is not true
    /// and "installed" parses false. A failed request is swallowed, leaves rawData empty and so
    /// also yields Ready. A value that is not a boolean makes Boolean.Parse throw, and that
    /// exception is not caught here.
    /// </summary>
    public ConnectionStatus IsIntegrationEnabled()
    {
      ConnectionStatus status = ConnectionStatus.NotEnabled;

      string address = string.Format("{0}/api/Integration/Status/?vendorkey={1}", _whUrl, TorbeRaGateway.VENDORKEY);
      using (WebClient client = new WebClient())
      {
        client.Encoding = System.Text.Encoding.UTF8;
        client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
        string rawData = string.Empty;
        try
        {
          rawData = client.DownloadString(address);
        }
        catch { }
        if (! string.IsNullOrWhiteSpace(rawData))
        {
          var data = DeserializeJson<Dictionary<string, object>>(rawData);
          if (data != null)
          {
            if (data.ContainsKey("enabled") && Boolean.Parse(data["enabled"].ToString()))
              status = ConnectionStatus.Ready;
            else if (data.ContainsKey("installed") && !Boolean.Parse(data["installed"].ToString()))
              status = ConnectionStatus.NotInstalled;

          }
        }
        else
          status = ConnectionStatus.Ready; // This is to allow the Test Connection button to work

      }

      return status;
    }

    /// <summary>
    /// Checks the login first and the integration status second. If DoWork fails or gets no
    /// context, valid stays false, so the result is NoLoginContext and the status call is skipped.
    /// </summary>
    public ConnectionStatus ValidateConnection()
    {
      bool valid = false;
      this.DoWork((LoginContext loginContext) =>
      {
        // A usable login needs a non-empty token and a positive UserId; a context deserialized
        // with defaults fails on both.
        valid = loginContext != null && ! string.IsNullOrEmpty(loginContext.Token) && loginContext.UserId > 0;
      });

      if (! valid)
        return ConnectionStatus.NoLoginContext;

      return IsIntegrationEnabled();
    }


    private delegate void DoWorkDelegate(LoginContext context);
    /// <summary>
    /// The cache is reused only if it is non-null and its key matches ordinally, so changing the
    /// URL, username or password forces a new login. If no login is obtained, work never runs. A
    /// WebException from work triggers one fresh login and one more attempt; a second WebException,
    /// or any other exception, reaches the outer catch. The outer catch logs only the message and
    /// the exception and returns, so callers never see exceptions from their lambdas.
    /// </summary>
    private void DoWork(DoWorkDelegate work)
    {
      try
      {
        lock (_lock)
        {
          var loginContextKey = string.Format("site={0}&username={1}&password={2}", _whUrl, _whUsername, _whPassword);
          var loginContext = _loginContextCache;
          if (loginContext == null || ! StringComparer.Ordinal.Equals(_loginContextCacheKey, loginContextKey))
            loginContext = this.GetLoginContext();
          if (loginContext != null)
          {
            try
            {
              work(loginContext);
            }
            catch (System.Net.WebException)
            {
              // The cached login context may have expired; log in again and retry once
              loginContext = this.GetLoginContext();
              if (loginContext != null)
                work(loginContext);
            }
          }
          // Reached only when no exception escapes. A null context is stored too, which forces a
          // fresh login on the next call.
          _loginContextCacheKey = loginContextKey;
          _loginContextCache = loginContext;
        }
      }
      catch (Exception ex)
      {
        CommonLog.Log_EventLog(ex.Message, ex, EventLogEntryType.Error);
      }
    }

    private static T DeserializeJson<T>(string json_data)
    {
      return DeserializeJson<T>(json_data, new JsonSerializerSettings());
    }

    /// <summary>
    /// Every deserialization failure becomes an ApplicationException. A null or empty input gives
    /// "No server response". Any other input includes at most its first 500 characters, so a
    /// 1200-character body is cut to 500 in the message.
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
          throw new System.ApplicationException("No server response", ex);

        throw new System.ApplicationException(string.Format("Unexpected server response:{0}{1}", Environment.NewLine, json_data.Substring(0, Math.Min(json_data.Length, 500))), ex);
      }
    }

    /// <summary>
    /// Downloads users page by page. Each request after the first carries a marker equal to the
    /// largest user_id collected so far. After each page, progress is reported as collected count
    /// versus TotalRecords.
    /// </summary>
    public List<UserExtendedSync> GetAllUsers()
    {
      // Read once, before DoWork. It caps the paging loop here and the final Take below.
      var maxRecords = GetMaxRecordCount();
      List<UserExtendedSync> users = new List<UserExtendedSync>();
      this.DoWork((LoginContext loginContext) =>
      {
        string address = string.Format("{0}/api/user/UserFullSync/?baseRoleId={1}&t={2}", _whUrl, PluginMain.RoleSettings.IncludedRoleList, loginContext.Token);
        using (WebClient client = new WebClient())
        {
          client.Encoding = System.Text.Encoding.UTF8;
          client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
          var settings = new JsonSerializerSettings();
          settings.Converters.Add(new JsonDateTimeConverter());
          int? lastUserId = null; // Tracks the last user id of the batch
          string rawData;
          FullSync data = null;
          do
          {
            if (lastUserId.HasValue && data != null)
              this.NotifyProgress(IntegrationPhase.DownloadingTorbeRaData, users.Count, data.TotalRecords, string.Empty);
            // The first pass sends no marker, because lastUserId starts null.
            rawData = client.DownloadString(address + (lastUserId.HasValue ? "&marker=" + lastUserId : string.Empty));
            if (! string.IsNullOrEmpty(rawData))
            {
              data = DeserializeJson<FullSync>(rawData, settings);
              if (data == null || data.Users == null || data.Users.Count <= 0)
                break;
              users.AddRange(data.Users);
              // Sorts the whole accumulated list, not just the current page. Null ids sort before
              // every value, so tmp is null only when every collected id is null.
              var tmp = users.OrderBy(u => u.user_id).Last().user_id;
              if (! tmp.HasValue)
                break; // Bail if null
              // Since HasValue was already checked, this reduces to stopping when the largest id
              // is zero or negative.
              if (!(tmp.GetValueOrDefault() > 0 && tmp.HasValue))
                break; // Bail if a database error is suspected or data errors out
              // Stops when the largest id equals the previous marker, which means the last page
              // added no higher id. On the first pass lastUserId is null, so it never stops here.
              if (!(lastUserId.GetValueOrDefault() != tmp.Value || ! lastUserId.HasValue))
                break; // Bail if no more data (data loop)
              lastUserId = tmp;
            }
          } while (!string.IsNullOrEmpty(rawData) && data != null && (data.TotalRecords > users.Count) && users.Count <= maxRecords);
        }
      });

      // Duplicates are removed before trimming. When a limit is set, the list is sorted with
      // IntegrationManager.CompareUserExtendedSync and cut to maxRecords, because the loop adds
      // whole pages and can overshoot.
      var whUsers = FilterUsers(users);

      // Limit the records returned for testing
      if (maxRecords != int.MaxValue)
      {
        whUsers.Sort(IntegrationManager.CompareUserExtendedSync);
        whUsers = whUsers.Take(maxRecords).ToList();
      }

      return whUsers;
    }

    /// <summary>
    /// A missing or non-numeric setting gives int.MaxValue, which means no limit. Any parsed
    /// integer is returned as is; 0 or a negative value makes GetAllUsers return an empty list,
    /// because Take then yields nothing.
    /// </summary>
    private static int GetMaxRecordCount()
    {
      int maxRecords = 0;
      string texMaxRecords = ConfigurationManager.AppSettings["BelraNor_InitialPullMaxRecords"];
      if (!string.IsNullOrEmpty(texMaxRecords) && int.TryParse(texMaxRecords, out maxRecords))
        return maxRecords;
      else
        return int.MaxValue;
    }

    /// <summary>
    /// Asks for users changed from lastSyncDate to one month after now. Both ends are converted to
    /// service time and sent as dates only, so the time of day is dropped. A null result becomes an
    /// empty list before duplicates are removed.
    /// </summary>
    public List<UserExtendedSync> GetChangedUsers(DateTimeOffset lastSyncDate)
    {
      List<UserExtendedSync> changedUsers = null;
      this.DoWork((LoginContext loginContext) =>
      {
        string address = string.Format("{0}/api/user/userchanged/?startdate={1}&enddate={2}&baseRoleId={3}&t={4}", _whUrl, ConvertToTorbeRaTime(lastSyncDate).ToString("yyyy-MM-dd"), ConvertToTorbeRaTime(DateTime.Now.AddMonths(1)).ToString("yyyy-MM-dd"), PluginMain.RoleSettings.IncludedRoleList, loginContext.Token);
        using (WebClient client = new WebClient())
        {
          client.Encoding = System.Text.Encoding.UTF8;
          client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
          string rawData = client.DownloadString(address);
          var settings = new JsonSerializerSettings();
          settings.Converters.Add(new JsonDateTimeConverter());
          changedUsers = DeserializeJson<List<UserExtendedSync>>(rawData, settings);
        }
      });

      if (changedUsers == null)
        changedUsers = new List<UserExtendedSync>();
      return FilterUsers(changedUsers);
    }

    /// <summary>
    /// Unlike the user queries, this one neither removes duplicates nor registers
    /// JsonDateTimeConverter.
    /// </summary>
    public List<UserExtendedSyncLink> GetLinkedUsers()
    {
      List<UserExtendedSyncLink> linkedUsers = null;
      this.DoWork((LoginContext loginContext) =>
      {
        string address = string.Format("{0}/api/user/userlinked/?t={1}", _whUrl, loginContext.Token);
        using (WebClient client = new WebClient())
        {
          client.Encoding = System.Text.Encoding.UTF8;
          client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
          string rawData = client.DownloadString(address);
          linkedUsers = DeserializeJson<List<UserExtendedSyncLink>>(rawData);
        }
      });

      if (linkedUsers == null)
        linkedUsers = new List<UserExtendedSyncLink>();
      return linkedUsers;
    }

    /// <summary>
    /// Keeps the first record of each user_id, in order of first appearance. Records with a null
    /// user_id fall into one group, so only one of them survives.
    /// </summary>
    internal static List<UserExtendedSync> FilterUsers(List<UserExtendedSync> users)
    {
      // There are duplicate records because of the exports get multiple records for multiple phone numbers, etc.
      var whUsers = users.GroupBy(r => r.user_id).Select(r => r.First()).ToList();
      return whUsers;
    }

    /// <summary>
    /// When a zone id is known, d is shifted by an hour if that zone's daylight-saving state at d
    /// differs from its state now. For example, if now is in DST and d is not, d moves back one
    /// hour. The result is d in UTC minus UtcTimeOffset: with an offset of +5h, 15:00 UTC becomes
    /// 10:00. An unknown zone id makes FindSystemTimeZoneById throw.
    /// </summary>
    internal static DateTime ConvertToTorbeRaTime(DateTimeOffset d)
    {
      var timezoneId = TorbeRaTimeZone;
      if (! string.IsNullOrEmpty(timezoneId))
      {
        var timezone = TimeZoneInfo.FindSystemTimeZoneById(timezoneId);

        bool whDST = timezone.IsDaylightSavingTime(DateTime.Now);
        bool reDST = timezone.IsDaylightSavingTime(d);
        if (whDST && !reDST)
          d = d.AddHours(-1);
        if (! whDST && reDST)
          d = d.AddHours(1);
      }
      return d.UtcDateTime.Subtract(TorbeRaGateway.UtcTimeOffset);
    }

    /// <summary>
    /// Keeps only items with an ExternalId, in a new list. The caller's User items are still
    /// changed in place, because LastSyncDate is set to the converted sync date. The post omits
    /// null properties, and the response's "Message" token is read as the count returned. A missing
    /// Message gives 0, as does any failure inside DoWork.
    /// </summary>
    public int UpdateRepositoryItems(List<RepositoryItem> data, DateTimeOffset lastSyncDate)
    {
      int _return = 0;
      data = data.Where(d => ! string.IsNullOrEmpty(d.ExternalId)).ToList();
      DateTime modifyDate = ConvertToTorbeRaTime(lastSyncDate);
      foreach (RepositoryItem repItem in data)
      {
        if (repItem.ObjectType == (int)RepositoryObjectType.User)
          repItem.LastSyncDate = modifyDate;
      }
      this.DoWork((LoginContext loginContext) =>
      {
        var settings = new JsonSerializerSettings();
        settings.NullValueHandling = NullValueHandling.Ignore;
        settings.Converters.Add(new JsonDateTimeConverter());
        string address = string.Format("{0}/api/repository/repositoryitems/?t={1}&vendorkey={2}", _whUrl, loginContext.Token, VENDORKEY);
        using (WebClient client = new WebClient())
        {
          string postData = string.Empty;
          postData = JsonConvert.SerializeObject(data, Formatting.None, settings);
          byte[] dataToPost = System.Text.Encoding.ASCII.GetBytes(postData);
          client.Headers.Add("Content-Type", "application/json");
          client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
          byte[] rawData = client.UploadData(address, "POST", dataToPost);
          if (rawData != null)
          {
            var response = JObject.Parse(System.Text.Encoding.Default.GetString(rawData));
            _return = Convert.ToInt32((string)response.SelectToken("Message"));
          }
        }
      });
      return _return;
    }

    /// <summary>
    /// Posts a single User item to the same endpoint as UpdateRepositoryItems. Its ExternalId is
    /// "!UNLINKED!" plus a new GUID, so every call sends a distinct value. The response is not
    /// read.
    /// </summary>
    public void UnlinkRecord(int userId)
    {
      var data = new List<RepositoryItem>();
      data.Add(new RepositoryItem() { InternalId = userId, ExternalId = "!UNLINKED!" + Guid.NewGuid().ToString(), ObjectType = (int)RepositoryObjectType.User });

      this.DoWork((LoginContext loginContext) =>
      {
        var settings = new JsonSerializerSettings();
        settings.NullValueHandling = NullValueHandling.Ignore;
        settings.Converters.Add(new JsonDateTimeConverter());
        string address = string.Format("{0}/api/repository/repositoryitems/?t={1}&vendorkey={2}", _whUrl, loginContext.Token, VENDORKEY);
        using (WebClient client = new WebClient())
        {
          string postData = string.Empty;
          postData = JsonConvert.SerializeObject(data, Formatting.None, settings);
          byte[] dataToPost = System.Text.Encoding.ASCII.GetBytes(postData);
          client.Headers.Add("Content-Type", "application/json");
          client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
          client.UploadData(address, "POST", dataToPost);
        }
      });
    }

    /// <summary>
    /// Requests relationship data as well. An empty response leaves the result null, and so does
    /// any failure inside DoWork.
    /// </summary>
    public UserExtendedSync GetUserById(int userId)
    {
      UserExtendedSync user = null;
      this.DoWork((LoginContext loginContext) =>
      {
        string address = string.Format("{0}/api/user/extended/{1}?t={2}&format=json&relationship=true", _whUrl, userId, loginContext.Token);
        using (WebClient client = new WebClient())
        {
          client.Encoding = System.Text.Encoding.UTF8;
          client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
          string rawData = client.DownloadString(address);
          if (! string.IsNullOrEmpty(rawData))
          {
            var settings = new JsonSerializerSettings();
            settings.Converters.Add(new JsonDateTimeConverter());
            user = DeserializeJson<UserExtendedSync>(rawData, settings);
          }
        }
      });

      return user;
    }

    /// <summary>
    /// The id is URL-encoded because it is caller-supplied text. The response is a list, and only
    /// its first entry is returned; an empty list gives null.
    /// </summary>
    public UserExtendedSync GetUserByVendorExternalId(string vendorExternalId)
    {
      UserExtendedSync user = null;
      this.DoWork((LoginContext loginContext) =>
      {
        string address = string.Format("{0}/api/user/UserByExternalId/?externalId={1}&t={2}&format=json", _whUrl, WebUtility.UrlEncode(vendorExternalId), loginContext.Token);
        using (WebClient client = new WebClient())
        {
          client.Encoding = System.Text.Encoding.UTF8;
          client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
          string rawData = client.DownloadString(address);
          if (! string.IsNullOrEmpty(rawData))
          {
            var settings = new JsonSerializerSettings();
            settings.Converters.Add(new JsonDateTimeConverter());
            var users = DeserializeJson<List<UserExtendedSync>>(rawData, settings);
            user = users.FirstOrDefault();
          }
        }
      });

      return user;
    }

    private static TimeSpan? _utcTimeOffset;
    /// <summary>
    /// If no offset has been captured yet, IntegrationManager.EnsureSchoolContextLoaded is called
    /// first and the field is checked again. If it is still unset, the local machine's offset is
    /// used with the same sign convention as GetSchoolContext: on a machine at UTC-5, UTC minus
    /// local is +5h.
    /// </summary>
    private static TimeSpan UtcTimeOffset
    {
      get 
      {
        if (! _utcTimeOffset.HasValue)
          IntegrationManager.EnsureSchoolContextLoaded();
        if (_utcTimeOffset.HasValue)
          return _utcTimeOffset.Value;
        else
        {
          var now = DateTime.Now;
          return now.ToUniversalTime().Subtract(now);
        }
      }
    }

    private static string _torbeRaTimeZone;
    /// <summary>
    /// May still return null or empty after the load attempt. ConvertToTorbeRaTime then skips the
    /// daylight-saving adjustment.
    /// </summary>
    private static string TorbeRaTimeZone
    {
      get
      {
        if (string.IsNullOrEmpty(_torbeRaTimeZone))
          IntegrationManager.EnsureSchoolContextLoaded();
        return _torbeRaTimeZone;
      }
    }

    /// <summary>
    /// Anonymous GET outside DoWork, so download and deserialization exceptions reach the caller.
    /// On success it sets the static offset and time zone that every instance then uses for date
    /// conversion. context.SchoolInfo is dereferenced without a null check.
    /// </summary>
    public clBLL.nP3Engine.SchoolContext GetSchoolContext()
    {
      clBLL.nP3Engine.SchoolContext context = null;
      if (!string.IsNullOrEmpty(_whUrl))
      {
        string address = string.Format("{0}/api/webapp/schoolcontext?forceRefresh=true", _whUrl);
        using (WebClient client = new WebClient())
        {
          client.Encoding = System.Text.Encoding.UTF8;
          client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
          string rawData = client.DownloadString(address);
          // Taken after the download completes, so the offset also absorbs the transfer time.
          var requestTime = DateTime.UtcNow; // Estimation of the request time
          context = GetSchoolContextFromJson(rawData, null);
          // The second pass hands the first result to JsonDateTimeConverter, and only the second
          // result is kept.
          context = GetSchoolContextFromJson(rawData, context); // Needs to de-serialize the object twice for some reason

          // Get the WH time zone offset
          if (context != null && context.SchoolInfo.ServerDateTime.HasValue)
            _utcTimeOffset = requestTime.Subtract(context.SchoolInfo.ServerDateTime.Value);
          if (context != null)
            _torbeRaTimeZone = context.SchoolInfo.Timezone;
        }
      }

      return context;
    }

    /// <summary>
    /// Uses a custom contract resolver, plus a date converter built from the context passed in,
    /// which is null on the first pass.
    /// </summary>
    private static clBLL.nP3Engine.SchoolContext GetSchoolContextFromJson(string json_data, clBLL.nP3Engine.SchoolContext schoolContext)
    {
      var settings = new JsonSerializerSettings();
      settings.Converters.Add(new JsonDateTimeConverter(schoolContext));
      settings.ContractResolver = new SchoolContextContractResolver();
      return DeserializeJson<clBLL.nP3Engine.SchoolContext>(json_data, settings);
    }

    public string GetSchoolName()
    {
      string schoolName = string.Empty;
      this.DoWork((LoginContext loginContext) =>
      {
        string address = string.Format("{0}/api/ConnectRE/SchoolName/?t={1}", _whUrl, loginContext.Token);
        using (WebClient client = new WebClient())
        {
          client.Encoding = System.Text.Encoding.UTF8;
          client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
          string rawData = client.DownloadString(address);
          // A literal "{}" response leaves the empty string. Any other body must be a JSON string
          // literal for DeserializeJson<string> to succeed.
          if (rawData != "{}")
          {
            schoolName = DeserializeJson<string>(rawData);
          }
        }
      });

      return schoolName;
    }

    /// <summary>
    /// A null result, including one caused by a failure inside DoWork, becomes an empty list.
    /// </summary>
    public List<SchoolYear> GetSchoolYears()
    {
      List<SchoolYear> schoolYears = null;
      this.DoWork((LoginContext loginContext) =>
      {
        string address = string.Format("{0}/api/SchoolInfo/AllSchoolYears/?&t={1}", _whUrl, loginContext.Token);
        using (WebClient client = new WebClient())
        {
          client.Encoding = System.Text.Encoding.UTF8;
          client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
          string rawData = client.DownloadString(address);
          var settings = new JsonSerializerSettings();
          settings.Converters.Add(new JsonDateTimeConverter());
          schoolYears = DeserializeJson<List<SchoolYear>>(rawData, settings);
        }
      });

      if (schoolYears == null)
        schoolYears = new List<SchoolYear>();
      return schoolYears;
    }

    /// <summary>
    /// Same pattern as GetSchoolYears, with an empty list when nothing is returned.
    /// </summary>
    public List<GradeLevel> GetGradeLevels()
    {
      List<GradeLevel> gradeLevels = null;
      this.DoWork((LoginContext loginContext) =>
      {
        string address = string.Format("{0}/api/SchoolInfo/GradeLevel/?&t={1}", _whUrl, loginContext.Token);
        using (WebClient client = new WebClient())
        {
          client.Encoding = System.Text.Encoding.UTF8;
          client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
          string rawData = client.DownloadString(address);
          var settings = new JsonSerializerSettings();
          settings.Converters.Add(new JsonDateTimeConverter());
          gradeLevels = DeserializeJson<List<GradeLevel>>(rawData, settings);
        }
      });

      if (gradeLevels == null)
        gradeLevels = new List<GradeLevel>();
      return gradeLevels;
    }

    /// <summary>
    /// A missing date becomes 1900-01-01, parsed with the local offset. The date is then converted
    /// to service time and sent as DateTime ticks. A failure inside DoWork leaves the result false.
    /// </summary>
    public bool ValidateLinks(DateTimeOffset? lastLinkCreationDate)
    {
      if (!lastLinkCreationDate.HasValue)
        lastLinkCreationDate = DateTimeOffset.Parse("1900-01-01");
      // Add a minute tolerance in case the call to TorbeRa web service was slow
      lastLinkCreationDate = lastLinkCreationDate.Value.AddMinutes(1);

      bool valid = false;
      DoWork((LoginContext loginContext) =>
      {
        string address = string.Format("{0}/api/ConnectRE/ConnectRELinksValid/?ticks={1}&t={2}", _whUrl, ConvertToTorbeRaTime(lastLinkCreationDate.Value).Ticks, loginContext.Token);
        using (WebClient client = new WebClient())
        {
          client.Encoding = System.Text.Encoding.UTF8;
          client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
          string rawData = client.DownloadString(address);
          valid = DeserializeJson<bool>(rawData);
        }
      });
      return valid;
    }

    /// <summary>
    /// Uses the same date handling as ValidateLinks but posts an empty body. It returns the ids the
    /// service lists in its response, or an empty list.
    /// </summary>
    public List<int> DeleteInvalidLinks(DateTimeOffset? lastLinkCreationDate)
    {
      if (!lastLinkCreationDate.HasValue)
        lastLinkCreationDate = DateTimeOffset.Parse("1900-01-01");
      // Add a minute tolerance in case the call to TorbeRa web service was slow
      lastLinkCreationDate = lastLinkCreationDate.Value.AddMinutes(1);

      List<int> invalidIds = null;
      DoWork((LoginContext loginContext) =>
      {
        string address = string.Format("{0}/api/ConnectRE/ConnectRELinksInvalidDelete/?ticks={1}&t={2}", _whUrl, ConvertToTorbeRaTime(lastLinkCreationDate.Value).Ticks, loginContext.Token);
        using (WebClient client = new WebClient())
        {
          client.Encoding = System.Text.Encoding.UTF8;
          client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
          client.Headers.Add("Content-Type", "application/json");
          byte[] rawData = client.UploadData(address, "POST", new Byte[0]);
          if (rawData != null)
          {
            invalidIds = DeserializeJson<List<int>>(System.Text.Encoding.Default.GetString(rawData));
          }
        }
      });
      if (invalidIds == null)
        invalidIds = new List<int>();
      return invalidIds;
    }

    /// <summary>
    /// Both role-id strings are inserted into the query without encoding, so they must already be
    /// URL-safe.
    /// </summary>
    public List<int> GetNewMatchingCandidates(string originalBaseRoleIds, string newBaseRoleIds)
    {
      List<int> ids = null;
      this.DoWork((LoginContext loginContext) =>
      {
        string address = string.Format("{0}/api/ConnectRE/GetNewMatchingCandidates/?originalBaseRoleIds={1}&newBaseRoleIds={2}&t={3}", _whUrl, originalBaseRoleIds, newBaseRoleIds, loginContext.Token);
        using (WebClient client = new WebClient())
        {
          client.Encoding = System.Text.Encoding.UTF8;
          client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
          string rawData = client.DownloadString(address);
          ids = DeserializeJson<List<int>>(rawData);
        }
      });
      if (ids == null)
        ids = new List<int>();
      return ids;
    }

    /// <summary>
    /// The converted date is sent as yyyy-MM-dd, so the time of day is dropped.
    /// </summary>
    public List<int> GetUnlinkedSpouses(DateTimeOffset lastSyncDate)
    {
      List<int> ids = null;
      this.DoWork((LoginContext loginContext) =>
      {
        string address = string.Format("{0}/api/ConnectRE/GetUnlinkedSpouses/?lastSyncDate={1}&t={2}", _whUrl, ConvertToTorbeRaTime(lastSyncDate).ToString("yyyy-MM-dd"), loginContext.Token);
        using (WebClient client = new WebClient())
        {
          client.Encoding = System.Text.Encoding.UTF8;
          client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
          string rawData = client.DownloadString(address);
          ids = DeserializeJson<List<int>>(rawData);
        }
      });
      if (ids == null)
        ids = new List<int>();
      return ids;
    }

    /// <summary>
    /// Deserializing into a HashSet collapses any repeated ids in the response.
    /// </summary>
    public HashSet<int> GetEnrolledUsers()
    {
      HashSet<int> ids = null;
      this.DoWork((LoginContext loginContext) =>
      {
        string address = string.Format("{0}/api/ConnectRE/GetEnrolledUsers/?t={1}", _whUrl, loginContext.Token);
        using (WebClient client = new WebClient())
        {
          client.Encoding = System.Text.Encoding.UTF8;
          client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
          string rawData = client.DownloadString(address);
          ids = DeserializeJson<HashSet<int>>(rawData);
        }
      });
      if (ids == null)
        ids = new HashSet<int>();
      return ids;
    }

    /// <summary>
    /// A null entry returns without logging in. The entry is posted with null properties omitted
    /// and the response is ignored. A failure is written only to the local event log, through
    /// DoWork.
    /// </summary>
    public void LogError(cVendorExceptionLogMessage logEntry)
    {
      if (logEntry != null)
      {
        this.DoWork((LoginContext loginContext) =>
        {
          var settings = new JsonSerializerSettings();
          settings.NullValueHandling = NullValueHandling.Ignore;
          settings.Converters.Add(new JsonDateTimeConverter());
          string address = string.Format("{0}/api/WebApp/LogVendorError/?t={1}&vendorkey={2}", _whUrl, loginContext.Token, VENDORKEY);
          using (WebClient client = new WebClient())
          {
            string postData = string.Empty;
            postData = JsonConvert.SerializeObject(logEntry, Formatting.None, settings);
            byte[] dataToPost = System.Text.Encoding.ASCII.GetBytes(postData);
            client.Headers.Add("Content-Type", "application/json");
            client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
            client.UploadData(address, "POST", dataToPost);
          }
        });
      }
    }

    /// <summary>
    /// The flag is sent both in the query and in the body. bool.ToString gives "True" or "False",
    /// so the body reads like { useLegacy: "True"} with an unquoted key.
    /// </summary>
    public void SaveBusinessProcessingOption(bool useLegacy)
    {
      this.DoWork((LoginContext loginContext) =>
      {
        string address = string.Format("{0}/api/ConnectRE/ConnectREBusinessProcessingOption/?useLegacy={1}&t={2}", _whUrl, useLegacy, loginContext.Token);
        using (WebClient client = new WebClient())
        {
          client.Encoding = System.Text.Encoding.UTF8;
          client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
          client.Headers.Add("Content-Type", "application/json");
          byte[] dataToPost = System.Text.Encoding.ASCII.GetBytes("{ useLegacy: \"" + useLegacy.ToString() + "\"}");
          client.UploadData(address, "POST", dataToPost);
        }
      });
    }

    /// <summary>
    /// Returns false when DoWork fails, which cannot be told apart from a stored false.
    /// </summary>
    public bool GetBusinessProcessingOption()
    {
      bool useLegacy = false;
      this.DoWork((LoginContext loginContext) =>
      {
        string address = string.Format("{0}/api/ConnectRE/ConnectREBusinessProcessingOption/?t={1}", _whUrl, loginContext.Token);
        using (WebClient client = new WebClient())
        {
          client.Encoding = System.Text.Encoding.UTF8;
          client.Headers.Add("user-agent", TorbeRaGateway.GetUserAgent());
          string rawData = client.DownloadString(address);
          useLegacy = DeserializeJson<bool>(rawData);
        }
      });
      return useLegacy;
    }

    /// <summary>
    /// The product name, a space, then the executing assembly's four-part version string. Every
    /// request in this class sends it as the user-agent.
    /// </summary>
    private static string GetUserAgent()
    {
      return PluginMain.ProductName + " " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }

  }
}
