/*
 * Tests the server's host query end to end. A static constructor writes an odbc.ini and sets
 * ODBCINI, so this process and every server it launches resolve vcdsn the same way. The instance
 * constructor drops the tables before each test, and CreateTables and AddHosts rebuild them, with
 * or without a schema prefix. A Server is then started and driven through its proxy, and the hosts
 * it returns are compared as dictionaries of column-derived keys.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using Xunit;

namespace DSN64Accessor.Tests
{
    // The server reads the hosts through a DSN (ODBCINI) on PostgreSQL at 127.0.0.1, in the
    // database vcdb of the role vcuser that .ci/run creates; stubs/vc_tables.sql makes the tables.
    public class HostsTests
    {
        /// <summary>
        /// The DSN carries the "(64-bit) " prefix, the same form in which the server reports DSNs,
        /// while Sql connects to plain vcdsn directly.
        /// </summary>
        const string Caller = "DSN=(64-bit) vcdsn;UID=vcuser;PWD=vcpass";

        static HostsTests()
        {
            string ini = Path.Combine(Path.GetTempPath(), "dsn64-tests-odbc.ini");
            File.WriteAllText(ini, "[vcdsn]\nDriver=PostgreSQL Unicode\nServername=127.0.0.1\nPort=5432\nDatabase=vcdb\n");
            // Set in the static constructor so it is in place before any connection is opened here
            // and before any Server process is started, which inherits it.
            Environment.SetEnvironmentVariable("ODBCINI", ini);
        }

        public HostsTests()
        {
            // xUnit builds a new instance for every test, so each test starts with neither table
            // nor the vpxold schema; CASCADE removes the schema's tables with it.
            Sql("DROP TABLE IF EXISTS VPX_HOST, VPX_ENTITY; DROP SCHEMA IF EXISTS vpxold CASCADE");
        }

        static void Sql(string text)
        {
            using (var conn = new OdbcConnection("DSN=vcdsn;UID=vcuser;PWD=vcpass"))
            {
                conn.Open();
                // The text may hold several statements; each call opens and closes its own
                // connection.
                new OdbcCommand(text, conn).ExecuteNonQuery();
            }
        }

        static void CreateTables(string schema)
        {
            string sql = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vc_tables.sql"));
            // Every "VPX_" in the script gets the prefix, so "vpxold." yields vpxold.VPX_HOST,
            // while no prefix leaves the names to the default search path.
            Sql(sql.Replace("VPX_", schema + "VPX_"));
        }

        /// <summary>
        /// Host rows 10 and 11 reuse entity ids and sit under entity 2 (cluster1), which sits under
        /// entity 1; soap false leaves out SOAP_PORT and AUTHD_PORT so the rows fit tables without
        /// those columns.
        /// </summary>
        static void AddHosts(string schema, bool soap)
        {
            Sql("INSERT INTO " + schema + "VPX_ENTITY VALUES (1, 'dc', 8, NULL), (2, 'cluster1', 3, 1), " +
                "(10, 'esx1', 1, 2), (11, 'esx2', 1, 2)");
            Sql("INSERT INTO " + schema + "VPX_HOST (ID, DNS_NAME, IP_ADDRESS, USER_NAME, PASSWORD, " +
                "EXPECTED_SSL_THUMBPRINT, PRODUCT_FULLNAME" + (soap ? ", SOAP_PORT, AUTHD_PORT" : "") + ") VALUES " +
                "(10, 'esx1.lab', '10.0.0.1', 'vpxuser', 'secret', 'AB:CD', 'ESXi 5.5.0'" + (soap ? ", 443, 902" : "") + "), " +
                "(11, 'esx2.lab', '10.0.0.2', 'vpxuser', 'secret2', 'EF:01', NULL" + (soap ? ", 8443, 9902" : "") + ")");
        }

        [Fact]
        public void HostsAreReadWithSoapPorts()
        {
            CreateTables("");
            AddHosts("", true);
            using (var server = new Server())
            {
                server.Proxy.ConnectToDB64(Caller, "vcuser");
                // Sorted by Id because the server's row order is not asserted.
                List<Dictionary<string, object>> hosts = server.Proxy.GetHosts().OrderBy(h => h["Id"]).ToList();
                server.Proxy.CloseOdbcConnection64();

                // Host 10's parent is entity 2, so typeId 3, parentId 1 and clusterName cluster1
                // are that cluster row's values, not the host's own type 1 and parent 2.
                Assert.Equal(new Dictionary<string, object>
                {
                    { "Id", 10 }, { "Name", "esx1" }, { "Dns", "esx1.lab" }, { "Ip", "10.0.0.1" },
                    { "UserName", "vpxuser" }, { "EncryptedPassword", "secret" }, { "SslThumbprint", "AB:CD" },
                    { "Version", "ESXi 5.5.0" }, { "typeId", 3 }, { "parentId", 1 },
                    { "SoapPort", 443 }, { "AuthdPort", 902 }, { "clusterName", "cluster1" },
                }, hosts[0]);
                Assert.Equal(2, hosts.Count);
                // esx2's PRODUCT_FULLNAME is NULL, and the key is left out rather than set to
                // null.
                Assert.False(hosts[1].ContainsKey("Version"));
                Assert.Equal(8443, hosts[1]["SoapPort"]);
                // Confirms by its log line that the close call reached the server.
                Assert.True(server.WaitFor("CloseODBCCOnnection64 has been called."));
            }
        }

        [Fact]
        public void OlderTablesAreReadFromTheUsersSchema()
        {
            Sql("CREATE SCHEMA vpxold");
            CreateTables("vpxold.");
            Sql("ALTER TABLE vpxold.VPX_HOST DROP COLUMN SOAP_PORT, DROP COLUMN AUTHD_PORT");
            AddHosts("vpxold.", false);
            using (var server = new Server())
            {
                // The second argument here names the schema the tables are found in; that schema's
                // host table has no port columns, so no host carries SoapPort.
                server.Proxy.ConnectToDB64(Caller, "vpxold");
                List<Dictionary<string, object>> hosts = server.Proxy.GetHosts();

                Assert.Equal(new[] { "esx1", "esx2" }, hosts.Select(h => h["Name"]).OrderBy(n => n));
                Assert.All(hosts, h => Assert.False(h.ContainsKey("SoapPort")));
                Assert.All(hosts, h => Assert.Equal("cluster1", h["clusterName"]));
            }
        }

        [Fact]
        public void NoHostIsReported()
        {
            CreateTables("");
            using (var server = new Server())
            {
                server.Proxy.ConnectToDB64(Caller, "vcuser");
                // With empty tables GetHosts throws, and the message text is what the test checks.
                Assert.Equal("NOHOST", Assert.ThrowsAny<Exception>(() => server.Proxy.GetHosts()).Message);
                Sql("DROP TABLE VPX_HOST, VPX_ENTITY");
                Sql("CREATE SCHEMA vpxold");
                CreateTables("vpxold.");
                AddHosts("vpxold.", true);
                // Reconnects on the same server without closing; with the name in double quotes
                // the hosts added to vpxold are still not found.
                server.Proxy.ConnectToDB64(Caller, "\"vpxold\"");
                Assert.Equal("NOHOST", Assert.ThrowsAny<Exception>(() => server.Proxy.GetHosts()).Message);
            }
        }

        [Fact]
        public void FailedConnectionReachesTheCaller()
        {
            using (var server = new Server())
            {
                var e = Assert.ThrowsAny<Exception>(() => server.Proxy.ConnectToDB64(Caller.Replace("vcpass", "wrong"), "vcuser"));
                // The ODBC exception reaches the test over IPC with its type and the PostgreSQL
                // error text intact.
                Assert.IsType<OdbcException>(e);
                Assert.Contains("password authentication failed", e.Message);
            }
        }
    }
}
