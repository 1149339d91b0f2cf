/*
 * Checks the server's registry reads. Each test writes HKEY_LOCAL_MACHINE values into the
 * folder-backed registry shared with the server, starts a Server and compares what its proxy
 * returns. The constructor wipes SOFTWARE so each test sees only its own keys. AddDsn and CopyAs
 * build ODBC DSN entries whose driver files decide whether a DSN is listed. The last test calls
 * RegOps in this process, with no server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using PreAgentUpgradeChecker;
using PreAgentUpgradeChecker.Utils;
using Xunit;

namespace DSN64Accessor.Tests
{
    // Input is written to Mono's folder registry (Server.RegistryPath) before each server starts:
    // a server reads a key's folder once.
    public class RegistryTests
    {
        const string VC = @"SOFTWARE\EvteTo, Inc.\VMware VirtualCenter";
        const string ODBC = @"SOFTWARE\ODBC\ODBC.INI";

        public RegistryTests()
        {
            Directory.CreateDirectory(Server.RegistryPath); // also points this process at it
            // Passing false means no exception when SOFTWARE is absent, as before the first test.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
        }

        static void Set(string key, string name, object value)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            {
                k.SetValue(name, value);
                // Flushed so the value is in the folder before a server is started to read it.
                k.Flush();
            }
        }

        static void AddDsn(string name, string driver)
        {
            Set(ODBC + @"\ODBC Data Sources", name, "description");
            // A null driver leaves the DSN named in ODBC Data Sources with no Driver value.
            if (driver != null)
                Set(ODBC + @"\" + name, "Driver", driver);
        }

        /// <summary>
        /// Each copy gets the same file name sqora32.dll in its own temp folder, overwritten on
        /// every run, so only the source file's version tells two such drivers apart.
        /// </summary>
        static string CopyAs(string file, string folder)
        {
            string dir = Path.Combine(Path.GetTempPath(), "dsn64-tests-" + folder);
            Directory.CreateDirectory(dir);
            string copy = Path.Combine(dir, "sqora32.dll");
            File.Copy(file, copy, true);
            return copy;
        }

        [Fact]
        public void SupportedDsnsAreListedByDriver()
        {
            AddDsn("mssql", @"C:\Windows\system32\SQLNCLI11.Dll");
            AddDsn("db2", @"C:\IBM\SQLLIB\BIN\db2cli.dll");
            // this test assembly has FileVersion 10.0 (see the csproj), the program 1.0
            AddDsn("oracle10", CopyAs(typeof(RegistryTests).Assembly.Location, "oracle10"));
            AddDsn("oracle1", CopyAs(typeof(DSN64RM).Assembly.Location, "oracle1"));
            AddDsn("postgres", "/usr/lib/x86_64-linux-gnu/odbc/psqlodbcw.so");
            AddDsn("nodriver", null);

            using (var server = new Server())
            {
                ArrayList list = null;
                Assert.True(server.Proxy.GetVCSupportedDSN64(ref list));
                // Traced from the setup: oracle1 (FileVersion 1.0), postgres and nodriver (no
                // Driver value) are left out, and the other three come back prefixed; sorted
                // because order is not asserted.
                Assert.Equal(new[] { "(64-bit) db2", "(64-bit) mssql", "(64-bit) oracle10" },
                             list.Cast<string>().OrderBy(s => s));
            }
        }

        [Fact]
        public void InstalledVersionIsRead()
        {
            Set(VC, "InstalledVersion", "5.5.0");
            using (var server = new Server())
            {
                string version = null, message = null;
                Assert.True(server.Proxy.QueryVCInstallationState(ref version, ref message));
                Assert.Equal("5.5.0", version);
            }
        }

        [Fact]
        public void DsnInfoIsRead()
        {
            byte[] password = { 0, 1, 2, 250, 255 };
            // Values named "1", "2" and "3" hold DSN, user and password; the password is binary,
            // including bytes above 127.
            Set(VC + @"\DB", "1", "vcdsn");
            Set(VC + @"\DB", "2", "vcuser");
            Set(VC + @"\DB", "3", password);
            using (var server = new Server())
            {
                string dsn = null, user = null, message = null;
                object stored = null;
                Assert.True(server.Proxy.QueryVCDsnInfo(ref dsn, ref user, ref stored, ref message));
                // Only the DSN comes back with the prefix; the user is returned as stored.
                Assert.Equal("(64-bit) vcdsn", dsn);
                Assert.Equal("vcuser", user);
                // The stored bytes come back unchanged through IPC as an object.
                Assert.Equal(password, stored);
            }
        }

        [Fact]
        public void MissingEntriesAnswerFalse()
        {
            // With value "3", InstalledVersion and every ODBC key absent, each query answers
            // false.
            Set(VC + @"\DB", "1", "vcdsn");
            Set(VC + @"\DB", "2", "vcuser");
            using (var server = new Server())
            {
                ArrayList list = null;
                Assert.False(server.Proxy.GetVCSupportedDSN64(ref list));
                string version = null, dsn = null, user = null, message = null;
                object stored = null;
                Assert.False(server.Proxy.QueryVCInstallationState(ref version, ref message));
                // A failed query still sets version to an empty string instead of leaving it null.
                Assert.Equal("", version);
                Assert.False(server.Proxy.QueryVCDsnInfo(ref dsn, ref user, ref stored, ref message));
            }
        }

        [Fact]
        public void KeyValuePairsAreRead()
        {
            Set(VC, "InstalledVersion", "5.5.0");
            // An integer value comes back as int, as the dictionary comparison shows.
            Set(VC, "Build", 1234);
            ICollection<KeyValuePair<object, object>> pairs = null;
            Assert.True(RegOps.RegUtil_GetKeyValueNameDataPair(Registry.LocalMachine, VC, ref pairs));
            Assert.Equal(new Dictionary<object, object> { { "InstalledVersion", "5.5.0" }, { "Build", 1234 } },
                         pairs.ToDictionary(p => p.Key, p => p.Value));
            // A key that does not exist makes the call answer false rather than throw.
            Assert.False(RegOps.RegUtil_GetKeyValueNameDataPair(Registry.LocalMachine, VC + @"\None", ref pairs));
        }
    }
}
