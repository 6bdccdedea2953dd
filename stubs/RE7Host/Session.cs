// Stand-in for the host CRM's shell and session: the shell host a plug-in gets in OnInit, the session
// context (transactions, the user's rights, environment options, version info, objects by ProgId and
// the data sets), over the stand-in database of Store.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.SuperData7_2;

namespace RE7Host
{
    public sealed class ShellHost : IBBShellHost, IDisposable
    {
        public ShellHost(string databasePath, string userName)
        {
            Store = new Store(databasePath);
            var user = Store.Row("SELECT USER_ID FROM USERS WHERE NAME = @p0", userName);
            if (user == null)
            {
                throw new ArgumentException("No such user: " + userName);
            }
            SessionContext = new SessionContext(this, (int)user["USER_ID"], userName);
        }

        internal Store Store { get; private set; }

        public IBBSessionContext SessionContext { get; private set; }

        /// <summary>
        /// The record the stand-in constituent search "selects"; 0 cancels the search.
        /// </summary>
        public int SearchSelection { get; set; }

        public void Dispose()
        {
            Store.Dispose();
        }
    }

    public sealed class SessionContext : IBBSessionContext, IBBSessionContext2, IBBCOMRoomate, IBBTransactor, IBBSecurityAccess
    {
        internal SessionContext(ShellHost host, int userId, string userName)
        {
            Host = host;
            UserId = userId;
            UserName = userName;
            SessionId = Guid.NewGuid().ToString();
        }

        internal ShellHost Host { get; private set; }
        internal Store Store { get { return Host.Store; } }
        internal int UserId { get; private set; }
        internal string UserName { get; private set; }
        internal string SessionId { get; private set; }

        public IBBTransactor Transactor { get { return this; } }

        public IBBSecurityAccess Security { get { return this; } }

        public bool HasSuperVisorRights(int userId = 0)
        {
            return Convert.ToInt32(Store.Scalar("SELECT SUPERVISOR FROM USERS WHERE USER_ID = @p0", userId == 0 ? UserId : userId)) != 0;
        }

        public void BeginTrans(string description = null)
        {
            Store.Execute("BEGIN");
        }

        public void Commit()
        {
            Store.Execute("COMMIT");
        }

        public object this[EBBEnvironmentOptions option]
        {
            get { return Convert.ToInt32(Store.Scalar("SELECT VALUE FROM ENVIRONMENT WHERE OPTION_ID = @p0", (int)option)) != 0; }
        }

        public dynamic get_VersionInfo(BBVersionInfo info)
        {
            return Store.Scalar("SELECT VALUE FROM VERSIONINFO WHERE INFO = @p0", (int)info);
        }

        /// <summary>
        /// The session's data sets object, whatever the key.
        /// </summary>
        public dynamic this[string key]
        {
            get { return new CSuperData(this); }
        }

        /// <summary>
        /// Makes the stand-in class whose ProgId attribute names progId.
        /// </summary>
        public dynamic CreateObjectInSameApartment(string progId)
        {
            var type = typeof(SessionContext).Assembly.GetTypes().FirstOrDefault(t =>
                t.GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>().Any(p => p.Value == progId));
            if (type == null)
            {
                throw new COMException("Class not registered: " + progId);
            }
            return Activator.CreateInstance(type, true);
        }

        internal SessionContext Bypass()
        {
            return new SessionContext(Host, UserId, UserName) { SessionId = SessionId };
        }

        internal static SessionContext Of(IBBSessionContext sessionContext)
        {
            return (SessionContext)sessionContext;
        }
    }
}
