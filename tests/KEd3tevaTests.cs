/*
 * Runs xUnit tests of the KEd3teva client against AppServer.Service, which ServerFixture opens
 * once for the class on a free loopback port with a temporary SQLite file. Tests get clients
 * through NewClient or Connect. Both record each client so that Dispose releases it after the
 * test. The database is shared by every test, so a test that needs rows makes its own table
 * through ConnectWithTable. Results are read back through EjecutarSQL as tab-joined rows.
 * TimesOutWhileServerApplies takes the client's private com channel and holds a SQLite transaction
 * to force a client timeout while the server is still blocked.
 */
namespace KEd3tevaBD.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.ServiceModel;
    using System.Text;
    using System.Threading;
    using Mono.Data.Sqlite;
    using Xunit;

    /// <summary>
    /// The stand-in application server of stubs/AppServer, hosted in the test process on a free
    /// loopback port.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so Port and Database are already set
        /// when Open receives them.
        /// </summary>
        public string Port = ServerFixture.FreePort();
        public string Database = Path.GetTempFileName();
        public ServiceHost Host;

        public ServerFixture()
        {
            this.Host = AppServer.Service.Open(this.Port, this.Database);
        }

        /// <summary>
        /// Binding port 0 lets the operating system pick an unused port; the listener is stopped at
        /// once so that a service host can bind the same number.
        /// </summary>
        public static string FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port.ToString();
        }

        public void Dispose()
        {
            this.Host.Close();
            File.Delete(this.Database);
        }
    }

    /// <summary>
    /// The class fixture gives all tests of the class one server and one database; xUnit builds a
    /// new instance for each test and calls Dispose after it.
    /// </summary>
    public class KEd3tevaTests : IClassFixture<ServerFixture>, IDisposable
    {
        private readonly ServerFixture server;
        /// <summary>
        /// Holds every client made by NewClient, including those a test creates inline through
        /// Connect, so that Dispose can release them all.
        /// </summary>
        private readonly List<KEd3teva> clients = new List<KEd3teva>();
        /// <summary>
        /// Exists only to fill the ref OwnerData argument of the AS_ calls; its value is never
        /// checked.
        /// </summary>
        private object ownerData;

        public KEd3tevaTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Each test's clients are disposed after it, as a COM caller releases the object, so
        /// that their sessions end on the server.
        /// </summary>
        public void Dispose()
        {
            foreach (KEd3teva client in this.clients)
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// No login happens here, so server calls that check the sign-in fault on this client;
        /// ProgramLoginReturnsUserAndSession and FaultsAndFailedLoginsReachTheCaller rely on that.
        /// </summary>
        private KEd3teva NewClient(string port)
        {
            KEd3teva client = new KEd3teva();
            this.clients.Add(client);
            client.Set_Appserver("127.0.0.1", port);
            return client;
        }

        private KEd3teva Connect(string port)
        {
            KEd3teva client = this.NewClient(port);
            object dataOut;
            string error;
            // The server reads only the first element as the user name and ignores "clave"; the
            // name "ana" is what ActualizarSalidasRecordsTheExit expects in salidas.
            Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
            return client;
        }

        private static object[] Sql(KEd3teva client, params object[] data)
        {
            object dataOut;
            string error;
            Assert.Equal(0, client.EjecutarSQL(data, out dataOut, out error));
            return (object[]) dataOut;
        }

        /// <summary>
        /// A new table of its own for each test, holding the rows (1, uno) and (2, dos).
        /// </summary>
        private KEd3teva ConnectWithTable(string table)
        {
            KEd3teva client = this.Connect(this.server.Port);
            // Create table without if not exists fails on an existing name, and the shared
            // database keeps every test's tables, so each caller passes a name no other test uses.
            KEd3tevaTests.Sql(client, "create table " + table + " (id integer primary key, nombre text)");
            KEd3tevaTests.Sql(client, "insert into " + table + " values (1, 'uno'), (2, 'dos')");
            return client;
        }

        /// <summary>
        /// Makes call time out on the client while the server waits two seconds for the database,
        /// then applies the call; the caller must get a COMException. Returns once the server has
        /// had time to apply it.
        /// </summary>
        private void TimesOutWhileServerApplies(KEd3teva client, Action call)
        {
            // If the private field com is renamed or holds no IClientChannel, this line throws
            // before the test starts.
            IClientChannel channel = (IClientChannel) typeof(KEd3teva).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
            // Half a second against the two seconds the lock below is held, so the client gives up
            // while the server is still waiting.
            channel.OperationTimeout = TimeSpan.FromMilliseconds(500);
            SqliteConnection connection = new SqliteConnection("Data Source=" + this.server.Database);
            connection.Open();
            SqliteTransaction transaction = connection.BeginTransaction();
            // The release runs on its own thread so that Assert.Throws can return at the client
            // timeout while the lock is still held.
            Thread unlock = new Thread(() =>
            {
                Thread.Sleep(2000);
                transaction.Rollback();
                connection.Close();
            });
            unlock.Start();
            Assert.Throws<COMException>(call);
            // .NET faults a session channel that timed out; Mono leaves it open, and closing it
            // later upsets the server, so it is aborted as .NET would.
            channel.Abort();
            // Join waits until the lock is gone; the extra second lets the server finish the
            // blocked write, so the caller's next read sees it.
            unlock.Join();
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Packets from AS_GetRecords and AS_RowRequest are the UTF-8 bytes of rows joined by
        /// newlines, with fields joined by tabs.
        /// </summary>
        private static string Text(object packet)
        {
            return Encoding.UTF8.GetString((byte[]) packet);
        }

        [Fact]
        public void ProgramLoginReturnsUserAndSession()
        {
            KEd3teva client = this.NewClient(this.server.Port);
            object dataOut;
            string error;
            Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
            object[] data = (object[]) dataOut;
            Assert.Equal("ana", data[0]);
            // The session id comes from WCF, so only its presence is checked.
            Assert.False(string.IsNullOrEmpty((string) data[1]));
        }

        [Fact]
        public void EjecutarSQLChangesAndReadsRows()
        {
            KEd3teva client = this.ConnectWithTable("sql_job");
            Assert.Equal(new object[] { 1 }, KEd3tevaTests.Sql(client, "update sql_job set nombre = @p1 where id = @p2", "tres", 2));
            Assert.Equal(new object[] { "2\ttres" }, KEd3tevaTests.Sql(client, "select * from sql_job where id = @p1", 2));
            // The update times out on the client but is still applied; it is checked through a new
            // client because this one's channel was aborted, and "uno" becomes "unox".
            this.TimesOutWhileServerApplies(client, () => KEd3tevaTests.Sql(client, "update sql_job set nombre = nombre || 'x' where id = 1"));
            Assert.Equal(new object[] { "unox" }, KEd3tevaTests.Sql(this.Connect(this.server.Port), "select nombre from sql_job where id = 1"));
        }

        [Fact]
        public void AS_GetRecordsReturnsAtMostCountRows()
        {
            KEd3teva client = this.ConnectWithTable("records_job");
            int recsOut;
            object parameters = new object[] { 0 };
            // The server runs the command with @p1 = 0, gets both rows by id, and drops those past
            // Count 1, so RecsOut is 1.
            object packet = client.AS_GetRecords("records_job", 1, out recsOut, 0, "select * from records_job where id > @p1 order by id", ref parameters, ref this.ownerData);
            Assert.Equal(1, recsOut);
            Assert.Equal("1\tuno", KEd3tevaTests.Text(packet));
        }

        [Fact]
        public void AS_ApplyUpdatesInsertsDeltaAndHandsNullBackAsDBNull()
        {
            KEd3teva client = this.ConnectWithTable("updates_job");
            int errorCount;
            // Each delta line is inserted as one row, its tab-separated fields binding @p1, @p2;
            // MaxErrors -1 sets no limit. With no errors the server returns null, and the caller
            // is expected to get DBNull.Value.
            object reply = client.AS_ApplyUpdates("updates_job", Encoding.UTF8.GetBytes("3\ttres\n4\tcuatro"), -1, out errorCount, ref this.ownerData);
            Assert.Equal(DBNull.Value, reply);
            Assert.Equal(0, errorCount);
            Assert.Equal(new object[] { "3\ttres", "4\tcuatro" }, KEd3tevaTests.Sql(client, "select * from updates_job where id > 2"));
            // Row 5 must exist afterwards even though the caller got a COMException.
            this.TimesOutWhileServerApplies(client, () => client.AS_ApplyUpdates("updates_job", Encoding.UTF8.GetBytes("5\tcinco"), -1, out errorCount, ref this.ownerData));
            Assert.Equal(new object[] { "5\tcinco" }, KEd3tevaTests.Sql(this.Connect(this.server.Port), "select * from updates_job where id > 4"));
        }

        [Fact]
        public void AS_ExecuteRunsCommandWithScalarParams()
        {
            KEd3teva client = this.ConnectWithTable("execute_job");
            // The scalar 2 is not an array, so the server's AS_Execute wraps it in a one-element
            // array, it binds as @p1, and row 2 is deleted.
            object parameters = 2;
            client.AS_Execute("execute_job", "delete from execute_job where id = @p1", ref parameters, ref this.ownerData);
            Assert.Equal(new object[] { "1\tuno" }, KEd3tevaTests.Sql(client, "select * from execute_job"));
        }

        [Fact]
        public void AS_GetProviderNamesAndAS_GetParamsDescribeTables()
        {
            KEd3teva client = this.ConnectWithTable("names_job");
            Assert.Contains("names_job", ((string) client.AS_GetProviderNames()).Split('\n'));
            Assert.Equal("id\nnombre", client.AS_GetParams("names_job", ref this.ownerData));
        }

        [Fact]
        public void AS_RowRequestAndAS_DataRequestAnswerTheRequest()
        {
            KEd3teva client = this.ConnectWithTable("row_job");
            // The server takes the first field of Row's first line, "2", and matches it against
            // the table's first column, id.
            Assert.Equal("2\tdos", KEd3tevaTests.Text(client.AS_RowRequest("row_job", Encoding.UTF8.GetBytes("2"), 0, ref this.ownerData)));
            Assert.Equal("a\t1", client.AS_DataRequest("row_job", new object[] { "a", 1 }));
        }

        [Fact]
        public void GenericEchoesData()
        {
            KEd3teva client = this.Connect(this.server.Port);
            object dataOut;
            // Generic returns the element count and echoes the array.
            Assert.Equal(2, client.Generic(new object[] { "a", 1 }, out dataOut));
            Assert.Equal(new object[] { "a", 1 }, dataOut);
        }

        [Fact]
        public void BuscarFechaServidorReturnsServerTime()
        {
            KEd3teva client = this.NewClient(this.server.Port);
            // No login is needed for the server time; a minute either side covers the call, as
            // client and server share a clock here.
            Assert.InRange(client.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidasRecordsTheExit()
        {
            KEd3teva client = this.Connect(this.server.Port);
            client.ActualizarSalidas("salida_job");
            Assert.Equal(new object[] { "ana" }, KEd3tevaTests.Sql(client, "select usuario from salidas where programa = @p1", "salida_job"));
        }

        [Fact]
        public void GenerarRMTUsesTheCompanyFromAsignaEmpresa()
        {
            KEd3teva client = this.Connect(this.server.Port);
            // The company is kept in this session's service instance, so GenerarRMT on the same
            // client stores E01 with the data joined as "a\tb".
            client.AsignaEmpresa(new object[] { "E01" });
            int id = client.GenerarRMT(new object[] { "a", "b" });
            Assert.Equal(new object[] { "E01\ta\tb" }, KEd3tevaTests.Sql(client, "select empresa, datos from rmt where id = @p1", id));
        }

        [Fact]
        public void BuscarPathProgramaArregloFindsPaths()
        {
            KEd3teva client = this.Connect(this.server.Port);
            KEd3tevaTests.Sql(client, "insert into programas values (@p1, @p2)", "path_job", "/opt/path_job");
            object dataOut;
            // A code with no row in programas gives an empty string in its slot.
            client.BuscarPathProgramaArreglo(new object[] { "path_job", "missing_job" }, "", "", "", out dataOut);
            Assert.Equal(new object[] { "/opt/path_job", "" }, dataOut);
        }

        [Fact]
        public void DisposeClosesTheChannel()
        {
            KEd3teva client = this.Connect(this.server.Port);
            client.Dispose();
            object dataOut;
            COMException exception = Assert.Throws<COMException>(() => client.Generic(new object[] { "a" }, out dataOut));
            // The caller is expected to see a COMException whose message names
            // ObjectDisposedException.
            Assert.Contains("ObjectDisposedException", exception.Message);
        }

        [Fact]
        public void AS_GetRecordsSendsParamsAndCommandTextAsTheServiceTakesThem()
        {
            KEd3teva client = this.ConnectWithTable("params_rule");
            int recsOut;
            object parameters = 5;
            Assert.Equal("5", KEd3tevaTests.Text(client.AS_GetRecords("params_rule", -1, out recsOut, 0, "select @p1", ref parameters, ref this.ownerData)));
            // Expects the ref Params to come back as an empty string after the call.
            Assert.Equal("", parameters);
            parameters = DBNull.Value;
            // In SQLite NULL || 'x' is NULL, so the result "x" shows that DBNull arrived bound to
            // @p1 as an empty string.
            Assert.Equal("x", KEd3tevaTests.Text(client.AS_GetRecords("params_rule", -1, out recsOut, 0, "select @p1 || 'x'", ref parameters, ref this.ownerData)));
            parameters = DBNull.Value;
            // The server reads CommandText.Length, so a null there would fault; the whole table
            // coming back shows the text arrives empty, which selects * from params_rule.
            Assert.Equal("1\tuno\n2\tdos", KEd3tevaTests.Text(client.AS_GetRecords("params_rule", -1, out recsOut, 0, null, ref parameters, ref this.ownerData)));
            Assert.Equal(2, recsOut);
        }

        [Fact]
        public void GenericAndAS_DataRequestSendDBNullAsOneEmptyString()
        {
            KEd3teva client = this.Connect(this.server.Port);
            object dataOut;
            // DBNull goes out as one empty string: Generic counts 1 and echoes {""}, and
            // AS_DataRequest joins it to "".
            Assert.Equal(1, client.Generic(DBNull.Value, out dataOut));
            Assert.Equal(new object[] { "" }, dataOut);
            Assert.Equal("", client.AS_DataRequest("any", DBNull.Value));
        }

        [Fact]
        public void FaultsAndFailedLoginsReachTheCaller()
        {
            object dataOut;
            string error;
            // A client without an address is expected to fail without reaching the server.
            Assert.Throws<COMException>(() => new KEd3teva().Generic(new object[] { "a" }, out dataOut));
            KEd3teva client = this.NewClient(this.server.Port);
            COMException exception = Assert.Throws<COMException>(() => client.Generic(new object[] { "a" }, out dataOut));
            // The server's fault text reaches the caller unchanged.
            Assert.Equal("Debe iniciar sesión antes de usar el servidor", exception.Message);
            // An empty user name is answered with code 1 and an error text, not a fault.
            Assert.Equal(1, client.ProgramLogin(new object[] { "" }, out dataOut, out error));
            Assert.Equal("Debe indicar el usuario", error);
        }

        [Fact]
        public void AfterServerRestartAS_GetRecordsLogsInAgainAndGenericFails()
        {
            string port = ServerFixture.FreePort();
            // A second host on its own port, sharing the fixture's database, so restarting it
            // leaves the other tests' server alone.
            ServiceHost host = AppServer.Service.Open(port, this.server.Database);
            KEd3teva client = this.Connect(port);
            KEd3teva other = this.Connect(port);
            KEd3tevaTests.Sql(client, "create table restart_rule (id integer)");
            KEd3tevaTests.Sql(client, "insert into restart_rule values (7)");
            // The restart ends both sessions; the new host's instances have no user until someone
            // logs in again.
            host.Close();
            host = AppServer.Service.Open(port, this.server.Database);
            try
            {
                int recsOut;
                object parameters = DBNull.Value;
                // The client is expected to log in again by itself before AS_GetRecords;
                // CommandText "" selects the whole table, the single row 7.
                Assert.Equal("7", KEd3tevaTests.Text(client.AS_GetRecords("restart_rule", -1, out recsOut, 0, "", ref parameters, ref this.ownerData)));
                object dataOut;
                // Generic is not retried after the restart, so the stale session faults.
                Assert.Throws<COMException>(() => other.Generic(new object[] { "a" }, out dataOut));
            }
            finally
            {
                // Closing in finally frees the port even when an assertion fails.
                host.Close();
            }
        }
    }
}
