/*
 * Drives AppServerBridge through each of its calls against the server that one ServerFixture runs
 * for the whole class, so all tests share one server process and one database file. Most tests
 * first log in through Login, which can also create a two-row table with EjecutarSQL, and then
 * check what the bridge returns, including how null and DBNull values come out of it. Failures
 * come from two sources: DroppingRelay cuts the reply to a call the server has already run, and
 * the fixture's server is stopped and started again.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace ComBridge.Tests
{
    /// <summary>
    /// The fixture is shared by every test, and tables stay in its database, so each test that
    /// makes a table gives it a name that no other test uses.
    /// </summary>
    public class AppServerBridgeTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Text that the tests expect in the COMException from a bridge whose session was lost and
        /// whose call is not sent again.
        /// </summary>
        const string Inactivity = "El tiempo de inactividad ha sido superado";

        readonly ServerFixture server;
        /// <summary>
        /// Passed by ref to the provider calls; it starts as null in each test because xUnit makes
        /// a new instance of the class for each test.
        /// </summary>
        object ownerData;

        public AppServerBridgeTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// A bridge logged in to the stand-in server, and a table of that name made through it
        /// with the rows (1, one) and (2, two) when a name is given, through another address when
        /// one is given.
        /// </summary>
        AppServerBridge Login(string table = null, string address = null)
        {
            AppServerBridge bridge = new AppServerBridge();
            bridge.Set_Appserver(address ?? server.Address, ServerFixture.Service);
            object dataOut;
            string error;
            // A failed login would make every later call of the test fail, so it is checked here,
            // in one place.
            Assert.Equal(0, bridge.ProgramLogin(new object[] { ServerFixture.User, ServerFixture.Password }, out dataOut, out error));
            Assert.Equal("", error);
            // The CREATE TABLE and the INSERT go in one EjecutarSQL string. A second Login with
            // the same table name in the shared database would fail here.
            if (table != null)
                Assert.Equal(0, bridge.EjecutarSQL(new object[] { "CREATE TABLE " + table + " (ID INTEGER, NAME TEXT); INSERT INTO " + table
                                                                  + " VALUES (1, 'one'), (2, 'two')" }, out dataOut, out error));
            return bridge;
        }

        [Fact]
        public void LoginGivesTheUserBackOrAnError()
        {
            using AppServerBridge bridge = new AppServerBridge();
            bridge.Set_Appserver(server.Address, ServerFixture.Service);
            object dataOut;
            string error;
            Assert.Equal(0, bridge.ProgramLogin(new object[] { ServerFixture.User, ServerFixture.Password }, out dataOut, out error));
            Assert.Equal(new object[] { ServerFixture.User }, dataOut);
            // A second login on the same bridge with a wrong password is expected to return 1 with
            // a non-empty error rather than throw.
            Assert.Equal(1, bridge.ProgramLogin(new object[] { ServerFixture.User, "wrong" }, out dataOut, out error));
            Assert.NotEmpty(error);
        }

        [Fact]
        public void EjecutarSQLRunsStatementsWithParameters()
        {
            using AppServerBridge bridge = Login();
            object dataOut;
            string error;
            Assert.Equal(0, bridge.EjecutarSQL(new object[] { "CREATE TABLE SQLTEST (ID INTEGER, NAME TEXT)" }, out dataOut, out error));
            Assert.Equal(0, bridge.EjecutarSQL(new object[] { "INSERT INTO SQLTEST VALUES (?, ?)", 7, "seven" }, out dataOut, out error));
            Assert.Equal(0, bridge.EjecutarSQL(new object[] { "SELECT NAME FROM SQLTEST WHERE ID = ?", 7 }, out dataOut, out error));
            Assert.Equal(new object[] { new object[] { "seven" } }, dataOut);
            // Invalid SQL is expected to come back as return value 1 with the database's message
            // in error, not as an exception.
            Assert.Equal(1, bridge.EjecutarSQL(new object[] { "SELECT FROM" }, out dataOut, out error));
            Assert.Contains("syntax error", error);
            DroppingRelay relay = new DroppingRelay(server.Address);
            using AppServerBridge dropped = Login(null, relay.Address);
            // Set after Login so that the login reply still gets through.
            relay.DropNextReply = true;
            Assert.Throws<COMException>(() => dropped.EjecutarSQL(new object[] { "INSERT INTO SQLTEST VALUES (8, 'eight')" }, out dataOut, out error));
            // The same bridge is expected to work on its next call, and the count of 1 shows that
            // the INSERT whose reply was lost ran exactly once. SQLite gives COUNT(*) as a 64-bit
            // integer, hence 1L.
            Assert.Equal(0, dropped.EjecutarSQL(new object[] { "SELECT COUNT(*) FROM SQLTEST WHERE ID = 8" }, out dataOut, out error));
            Assert.Equal(new object[] { new object[] { 1L } }, dataOut);
        }

        [Fact]
        public void GetRecordsReturnsRows()
        {
            using AppServerBridge bridge = Login("RECORDS");
            int recsOut;
            object parameters = DBNull.Value;
            Assert.Equal(new object[] { new object[] { 1L, "one" } },
                         bridge.AS_GetRecords("RECORDS", 1, out recsOut, 0, null, ref parameters, ref ownerData));
            Assert.Equal(1, recsOut);
            Assert.Equal("", parameters);
            // A single value, not an array, fills the one ? of the statement.
            parameters = 2;
            Assert.Equal(new object[] { new object[] { "two" } },
                         bridge.AS_GetRecords("RECORDS", -1, out recsOut, 0, "SELECT NAME FROM RECORDS WHERE ID = ?", ref parameters, ref ownerData));
            Assert.Equal("", parameters);
        }

        [Fact]
        public void ApplyUpdatesInsertsTheRows()
        {
            using AppServerBridge bridge = Login("UPDATES");
            int errorCount;
            // With no errors, the result is expected to reach the caller as DBNull.Value.
            Assert.Equal(DBNull.Value, bridge.AS_ApplyUpdates("UPDATES", new object[] { new object[] { 3, "three" } }, -1, out errorCount, ref ownerData));
            Assert.Equal(0, errorCount);
            // A bare key, not an array, is matched against the first column, ID.
            Assert.Equal(new object[] { 3L, "three" }, bridge.AS_RowRequest("UPDATES", 3, 0, ref ownerData));
            DroppingRelay relay = new DroppingRelay(server.Address);
            using AppServerBridge dropped = Login(null, relay.Address);
            relay.DropNextReply = true;
            // The reply is cut after the server has inserted the row, so the bridge throws, yet
            // the other bridge finds row 4 on the next line.
            Assert.Throws<COMException>(() => dropped.AS_ApplyUpdates("UPDATES", new object[] { new object[] { 4, "four" } }, -1, out errorCount, ref ownerData));
            Assert.Equal(new object[] { new object[] { 4L, "four" } }, bridge.AS_DataRequest("UPDATES", new object[] { 4 }));
        }

        [Fact]
        public void ProviderNamesAndParams()
        {
            using AppServerBridge bridge = Login("PROVIDERS");
            // The names come as one comma-separated string that also holds the tables of the other
            // tests, so only membership is checked.
            Assert.Contains("PROVIDERS", ((string)bridge.AS_GetProviderNames()).Split(','));
            // The parameters are expected to be the column names in table order.
            Assert.Equal(new object[] { "ID", "NAME" }, bridge.AS_GetParams("PROVIDERS", ref ownerData));
        }

        [Fact]
        public void RowAndDataRequests()
        {
            using AppServerBridge bridge = Login("REQUESTS");
            // With an array, its first element is the key. An unknown key, 9 on the next line, is
            // expected to give null.
            Assert.Equal(new object[] { 2L, "two" }, bridge.AS_RowRequest("REQUESTS", new object[] { 2 }, 0, ref ownerData));
            Assert.Null(bridge.AS_RowRequest("REQUESTS", 9, 0, ref ownerData));
            Assert.Equal(new object[] { new object[] { 1L, "one" }, new object[] { 2L, "two" } },
                         bridge.AS_DataRequest("REQUESTS", new object[] { 1, 2 }));
            // DBNull.Value as Data is expected to give an empty array of rows.
            Assert.Empty((object[])bridge.AS_DataRequest("REQUESTS", DBNull.Value));
        }

        [Fact]
        public void ExecuteRunsACommand()
        {
            using AppServerBridge bridge = Login("EXECUTE");
            object parameters = new object[] { "uno", 1 };
            bridge.AS_Execute("EXECUTE", "UPDATE EXECUTE SET NAME = ? WHERE ID = ?", ref parameters, ref ownerData);
            // After the call, Params is expected to hold the number of changed rows: 1, as only ID
            // 1 matches.
            Assert.Equal(1, parameters);
            Assert.Equal(new object[] { 1L, "uno" }, bridge.AS_RowRequest("EXECUTE", 1, 0, ref ownerData));
        }

        [Fact]
        public void GenericSendsItsInput()
        {
            using AppServerBridge bridge = Login();
            object dataOut;
            Assert.Equal(2, bridge.Generic(new object[] { "a", 5 }, out dataOut));
            Assert.Equal(new object[] { "a", 5 }, dataOut);
            // DBNull.Value as input is expected to be sent as the one-element array { "" }, so the
            // count is 1.
            Assert.Equal(1, bridge.Generic(DBNull.Value, out dataOut));
            Assert.Equal(new object[] { "" }, dataOut);
        }

        [Fact]
        public void BuscarFechaServidorGivesTheServerDate()
        {
            using AppServerBridge bridge = Login();
            // Server and test read the same machine's clock. The one-minute margin on each side
            // covers the time the call takes.
            Assert.InRange(bridge.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidasRecordsTheExit()
        {
            using AppServerBridge bridge = Login();
            bridge.ActualizarSalidas("NOM001");
            object dataOut;
            string error;
            // No other test writes NOM001 to the shared database, so the count is exactly 1.
            Assert.Equal(0, bridge.EjecutarSQL(new object[] { "SELECT COUNT(*) FROM SALIDAS WHERE PROGRAMA = ?", "NOM001" }, out dataOut, out error));
            Assert.Equal(new object[] { new object[] { 1L } }, dataOut);
        }

        [Fact]
        public void BuscarPathProgramaArregloUsesTheCompany()
        {
            using AppServerBridge bridge = Login();
            // The company has to be set on the bridge before the paths are asked for, since each
            // path begins with it.
            bridge.AsignaEmpresa(new object[] { "EMP1" });
            object dataOut;
            // Each path is expected to be company/code.exe followed by the params. The user type
            // and user code do not appear in the result.
            bridge.BuscarPathProgramaArreglo(new object[] { "NOM001", "NOM002" }, "-x", "A", "admin", out dataOut);
            Assert.Equal(new object[] { "EMP1/NOM001.exe -x", "EMP1/NOM002.exe -x" }, dataOut);
        }

        [Fact]
        public void GenerarRMTCountsTheItems()
        {
            using AppServerBridge bridge = Login();
            Assert.Equal(3, bridge.GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void DisposeEndsTheSession()
        {
            // No using here: the test disposes the bridge itself and then calls it. After Dispose,
            // that call is expected to throw COMException.
            AppServerBridge bridge = Login();
            bridge.Dispose();
            Assert.Throws<COMException>(() => bridge.GenerarRMT(new object[] { 1 }));
        }

        [Fact]
        public void ServerFaultIsReportedWithoutReconnecting()
        {
            using AppServerBridge bridge = Login();
            int recsOut;
            object parameters = "";
            COMException ex = Assert.Throws<COMException>(() => bridge.AS_GetRecords("MISSING", -1, out recsOut, 0, "", ref parameters, ref ownerData));
            // The exception message is expected to be the server's own message, unchanged.
            Assert.Equal("no such table: MISSING", ex.Message);
        }

        [Fact]
        public void LostConnectionLogsInAgainWhereTheCallRetries()
        {
            using AppServerBridge records = Login("LOST");
            // These two bridges are not expected to recover, so they are made here only to show
            // that their calls fail after the restart.
            AppServerBridge generic = Login();
            AppServerBridge date = Login();
            // Kills the server process. The database file is kept, so the LOST table and its two
            // rows are back after Start.
            server.Stop();
            try
            {
                using AppServerBridge stopped = new AppServerBridge();
                stopped.Set_Appserver(server.Address, ServerFixture.Service);
                object dataOut;
                string error;
                // While the server is down, login is expected to return 1 with an error, not
                // throw.
                Assert.Equal(1, stopped.ProgramLogin(new object[] { ServerFixture.User, ServerFixture.Password }, out dataOut, out error));
                Assert.NotEmpty(error);
            }
            finally
            {
                // In finally, so that the shared server is running again for the other tests even
                // when an assertion above fails.
                server.Start();
            }
            int recsOut;
            object parameters = "";
            // The restarted server knows none of the old sessions. This call is expected to log in
            // again and then succeed, reading both rows.
            records.AS_GetRecords("LOST", -1, out recsOut, 0, "", ref parameters, ref ownerData);
            Assert.Equal(2, recsOut);
            object genericOut;
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => generic.Generic(new object[] { 1 }, out genericOut)).Message);
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => date.BuscarFechaServidor()).Message);
        }

        [Fact]
        public void WrongInputShapes()
        {
            using AppServerBridge bridge = Login();
            // A string where the array of keys is expected gives InvalidCastException, not
            // COMException.
            Assert.Throws<InvalidCastException>(() => bridge.AS_DataRequest("ANY", "1"));
            object dataOut;
            string error;
            // A string where the login array is expected gives COMException.
            Assert.Throws<COMException>(() => bridge.ProgramLogin("admin", out dataOut, out error));
        }
    }
}
