using System;
using System.IO;
using BelraNor.RE7DataObjects;
using Eltelix.PIA.RE7.BBInterfaces;
using RE7Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelraNor.Tests
{
    /// <summary>
    /// The host's part: a stand-in shell host over a fresh copy of the seeded database.
    /// </summary>
    sealed class TestHost : IDisposable
    {
        readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        public TestHost(string userName = "Supervisor")
        {
            CodeTableServer.ClearCache();
            BusinessRules.ClearCache();
            Shell = new ShellHost(path, userName);
        }

        public ShellHost Shell { get; private set; }

        public IBBSessionContext Session { get { return Shell.SessionContext; } }

        /// <summary>
        /// A second user's shell host on the same database.
        /// </summary>
        public ShellHost OtherShell(string userName)
        {
            return new ShellHost(path, userName);
        }

        public object Scalar(string sql, params object[] args)
        {
            return Shell.Store.Scalar(sql, args);
        }

        public void Dispose()
        {
            Shell.Dispose();
            File.Delete(path);
        }
    }
}
