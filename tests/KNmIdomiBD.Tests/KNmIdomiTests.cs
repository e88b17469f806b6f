/*
 * Drives KNmIdomi through the calls its COM caller makes, against two AppServerHost instances
 * started once in-process on free loopback ports. One keeps idle sessions for 600 seconds and the
 * other drops them after 1. Most tests log in on their own KNmIdomi with LogIn, create a table
 * under a name of their own in the database that all sessions share, and check what comes back.
 * That covers how DBNull, null and lone values are sent and how server faults surface as
 * COMException. The drop tests sleep two seconds so the idle server aborts the session, then check
 * which calls reconnect and replay the login and which fail.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using AppServer;
using Xunit;

namespace KNmIdomiBD.Tests
{
    /// <summary>
    /// Calls KNmIdomi as its COM caller does, against the stand-in application server started
    /// in-process: one with the default idle time, one that drops a session idle for a second.
    /// </summary>
    public class KNmIdomiTests
    {
        /// <summary>
        /// Static, so both servers start once and every test shares them and their one database;
        /// this is why each test creates a table under a name no other test uses.
        /// </summary>
        static readonly AppServerHost Server = Start(600);
        static readonly AppServerHost IdleServer = Start(1);

        static AppServerHost Start(int idleSeconds)
        {
            // Port 0 lets the system choose a free port, which Port reads back from the listener
            // after Start.
            var server = new AppServerHost(0, idleSeconds);
            server.Start();
            return server;
        }

        static KNmIdomi Connect(AppServerHost server)
        {
            var idomi = new KNmIdomi();
            idomi.Set_Appserver("localhost", server.Port.ToString());
            return idomi;
        }

        static KNmIdomi LogIn(AppServerHost server, string user)
        {
            KNmIdomi idomi = Connect(server);
            object dataOut;
            string error;
            Assert.Equal(0, idomi.ProgramLogin(new object[] { user, "clave" }, out dataOut, out error));
            return idomi;
        }

        /// <summary>
        /// Asserts the error text is empty, so a failed statement fails the test here and not at a
        /// later, less clear assertion.
        /// </summary>
        static object[] Sql(KNmIdomi idomi, params object[] sqlAndValues)
        {
            object dataOut;
            string error;
            idomi.EjecutarSQL(sqlAndValues, out dataOut, out error);
            Assert.Equal("", error);
            return (object[])dataOut;
        }

        [Fact]
        public void SetAppserverConnectsToThatHostAndPort()
        {
            // Binding port 0 and stopping at once yields a port that is very likely closed, so the
            // first login has nothing to reach.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string closedPort = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
            free.Stop();
            var idomi = new KNmIdomi();
            object dataOut;
            string error;
            idomi.Set_Appserver("localhost", closedPort);
            // An unreachable server gives result 1 and a non-empty error text, not an exception.
            Assert.Equal(1, idomi.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
            Assert.NotEmpty(error);

            // The same object is pointed at the live server. The empty user then reaches it and is
            // refused with the server's own text, which shows Set_Appserver switched the target.
            idomi.Set_Appserver("localhost", Server.Port.ToString());
            Assert.Equal(1, idomi.ProgramLogin(new object[] { "", "clave" }, out dataOut, out error));
            Assert.Equal("Usuario o clave no válidos", error);
        }

        [Fact]
        public void ProgramLoginReturnsTheServersResultAndData()
        {
            KNmIdomi idomi = Connect(Server);
            object dataOut;
            string error;
            Assert.Equal(0, idomi.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
            Assert.Equal(new object[] { "ana" }, dataOut);
            Assert.Equal("", error);
        }

        [Fact]
        public void DroppedSessionReconnectsReplaysLoginAndRetriesOnce()
        {
            KNmIdomi idomi = LogIn(IdleServer, "eva");
            // Two seconds is past IdleServer's one-second limit, so the server has aborted this
            // session before the query.
            Thread.Sleep(2000);
            // SQLite hands integers back as 64-bit values, so the bound 5 returns as 5L.
            Assert.Equal(new object[] { new object[] { 5L } }, Sql(idomi, "SELECT ?1", 5));
            object dataOut;
            // Generic answers the session's user first, so "eva" shows the new session received
            // the replayed login.
            idomi.Generic(DBNull.Value, out dataOut);
            Assert.Equal("eva", ((object[])dataOut)[0]);
        }

        [Fact]
        public void RejectedReplayedLoginIsComExceptionWithServersText()
        {
            KNmIdomi idomi = Connect(IdleServer);
            object dataOut;
            string error;
            // The refused login is still the one replayed after the drop. The call then throws
            // COMException carrying the server's refusal text instead of returning it in error.
            Assert.Equal(1, idomi.ProgramLogin(new object[] { "", "" }, out dataOut, out error));
            Thread.Sleep(2000);
            var ex = Assert.Throws<COMException>(() => idomi.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
            Assert.Equal("Usuario o clave no válidos", ex.Message);
        }

        [Fact]
        public void DroppedExecuteIsNotRetriedAndFaultedChannelIsAbortedOnDispose()
        {
            KNmIdomi idomi = LogIn(IdleServer, "eva");
            Thread.Sleep(2000);
            // After the drop AS_Execute throws and is not run again. Dispose on the faulted
            // channel must then return without throwing for the test to pass.
            object parameters = new object[0], ownerData = null;
            Assert.Throws<COMException>(() => idomi.AS_Execute("", "CREATE TABLE no_reintento (id INTEGER)", ref parameters, ref ownerData));
            idomi.Dispose();
        }

        [Fact]
        public void DroppedProcesarReturnsZeroWithErrorText()
        {
            KNmIdomi idomi = LogIn(IdleServer, "eva");
            Thread.Sleep(2000);
            object dataOut;
            string error;
            // Procesar reports the dropped session through its result 0 and a non-empty error
            // text, not an exception.
            Assert.Equal(0, idomi.Procesar(new object[] { "caido", 1 }, out dataOut, out error));
            Assert.NotEmpty(error);
        }

        [Fact]
        public void AsGetRecordsReturnsUpToCountRows()
        {
            KNmIdomi idomi = LogIn(Server, "ana");
            Sql(idomi, "CREATE TABLE registros (id INTEGER, nombre TEXT); INSERT INTO registros VALUES (1, 'uno'), (2, 'dos'), (3, 'tres')");
            // id > 1 and nombre < "z" match the rows 2 and 3. Count 1 keeps only the first, so the
            // result is {2L} and recsOut is 1.
            object parameters = new object[] { 1, "z" }, ownerData = null;
            int recsOut;
            object rows = idomi.AS_GetRecords("registros", 1, out recsOut, 0, "SELECT id FROM registros WHERE id > ?1 AND nombre < ?2", ref parameters, ref ownerData);
            Assert.Equal(new object[] { new object[] { 2L } }, rows);
            Assert.Equal(1, recsOut);
            // After the call KNmIdomi hands parameters back as "", whatever was passed in.
            Assert.Equal("", parameters);
        }

        [Fact]
        public void AsGetRecordsNormalisesParamsAndCommandText()
        {
            KNmIdomi idomi = LogIn(Server, "ana");
            Sql(idomi, "CREATE TABLE normalizados (id INTEGER); INSERT INTO normalizados VALUES (4)");
            // DBNull parameters and a null command text still reach the server as "no values" and
            // "whole table", so the single row 4 comes back.
            object parameters = DBNull.Value, ownerData = null;
            int recsOut;
            Assert.Equal(new object[] { new object[] { 4L } }, idomi.AS_GetRecords("normalizados", -1, out recsOut, 0, null, ref parameters, ref ownerData));
            Assert.Equal("", parameters);

            // A lone value that is not an array is bound as ?1, so SELECT ?1 returns 7L.
            parameters = 7;
            Assert.Equal(new object[] { new object[] { 7L } }, idomi.AS_GetRecords("normalizados", -1, out recsOut, 0, "SELECT ?1", ref parameters, ref ownerData));
            Assert.Equal("", parameters);
        }

        [Fact]
        public void AsApplyUpdatesReturnsErrorCountAndErrors()
        {
            KNmIdomi idomi = LogIn(Server, "ana");
            Sql(idomi, "CREATE TABLE cambios (id INTEGER, nombre TEXT)");
            object ownerData = null;
            int errorCount;
            // The second row has one value for a two-column table, so SQLite refuses it with a
            // message naming 2 columns. MaxErrors -1 sets no limit, so one row is inserted and one
            // error is counted.
            object result = idomi.AS_ApplyUpdates("cambios", new object[] { new object[] { 1, "uno" }, new object[] { 2 } }, -1, out errorCount, ref ownerData);
            Assert.Equal(1, errorCount);
            Assert.Contains("2 columns", (string)((object[])result)[0]);
            Assert.Equal(new object[] { new object[] { 1L } }, Sql(idomi, "SELECT count(*) FROM cambios"));
        }

        [Fact]
        public void AsApplyUpdatesNullResultIsDbNull()
        {
            KNmIdomi idomi = LogIn(Server, "ana");
            Sql(idomi, "CREATE TABLE sin_errores (id INTEGER)");
            object ownerData = null;
            int errorCount;
            // The server answers null when no row failed, and KNmIdomi turns that into
            // DBNull.Value.
            Assert.Equal(DBNull.Value, idomi.AS_ApplyUpdates("sin_errores", new object[] { new object[] { 1 } }, 0, out errorCount, ref ownerData));
            Assert.Equal(0, errorCount);
        }

        [Fact]
        public void ProviderRequestsReturnTheServersAnswers()
        {
            KNmIdomi idomi = LogIn(Server, "ana");
            Sql(idomi, "CREATE TABLE proveedor (id INTEGER, nombre TEXT); INSERT INTO proveedor VALUES (1, 'uno'), (2, 'dos')");
            object ownerData = null;
            // The provider names arrive as one comma-separated string, so they are split before
            // the search.
            Assert.Contains("proveedor", ((string)idomi.AS_GetProviderNames()).Split(','));
            Assert.Equal(new object[] { "id", "nombre" }, idomi.AS_GetParams("proveedor", ref ownerData));
            // AS_RowRequest matches Row against the table's first column, id, so 2 selects (2,
            // dos).
            Assert.Equal(new object[] { 2L, "dos" }, idomi.AS_RowRequest("proveedor", 2, 0, ref ownerData));
            // The server echoes Data back, so {""} shows that DBNull was sent as one empty string.
            Assert.Equal(new object[] { "" }, idomi.AS_DataRequest("proveedor", DBNull.Value));
        }

        [Fact]
        public void AsExecuteRunsOnTheServer()
        {
            KNmIdomi idomi = LogIn(Server, "ana");
            Sql(idomi, "CREATE TABLE ejecutados (id INTEGER, nombre TEXT)");
            object parameters = new object[] { 1, "uno" }, ownerData = null;
            idomi.AS_Execute("ejecutados", "INSERT INTO ejecutados VALUES (?1, ?2)", ref parameters, ref ownerData);
            Assert.Equal(new object[] { new object[] { 1L, "uno" } }, Sql(idomi, "SELECT * FROM ejecutados"));
        }

        [Fact]
        public void GenericSendsDbNullAsEmptyString()
        {
            KNmIdomi idomi = LogIn(Server, "ana");
            object dataOut;
            Assert.Equal(1, idomi.Generic(DBNull.Value, out dataOut));
            // The server puts the user first, then the company, null here since none was set in
            // this session, then what was sent. The result 1 is the length of what was sent.
            Assert.Equal(new object[] { "ana", null, "" }, dataOut);
        }

        [Fact]
        public void BuscarFechaServidorReturnsTheServersClock()
        {
            DateTime date = LogIn(Server, "ana").BuscarFechaServidor();
            // The server runs in this process on the same clock, so its time must fall within the
            // last minute.
            Assert.InRange(date, DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void ProgramPathsAndExitsReachTheServer()
        {
            KNmIdomi idomi = LogIn(Server, "ana");
            object dataOut;
            idomi.BuscarPathProgramaArreglo(new object[] { "NM001", "NM002" }, "", "U", "ana", out dataOut);
            Assert.Equal(new object[] { "Programas/NM001.exe", "Programas/NM002.exe" }, dataOut);

            // ActualizarSalidas returns nothing, so the test captures the console that the
            // in-process server writes to. The finally block restores it even when the call
            // throws.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                idomi.ActualizarSalidas("NM001");
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Salida de ana del programa NM001", output.ToString());
        }

        [Fact]
        public void AsignaEmpresaSetsTheSessionsCompany()
        {
            KNmIdomi idomi = LogIn(Server, "ana");
            idomi.AsignaEmpresa(new object[] { "07" });
            object dataOut;
            idomi.Generic(new object[0], out dataOut);
            // With nothing sent, Generic returns just the user and the company this session was
            // given.
            Assert.Equal(new object[] { "ana", "07" }, dataOut);
        }

        [Fact]
        public void EjecutarSqlReturnsRowsCountsAndTheServersError()
        {
            KNmIdomi idomi = LogIn(Server, "ana");
            object dataOut;
            string error;
            Sql(idomi, "CREATE TABLE consultas (id INTEGER, nombre TEXT)");
            // The null value is stored as SQL NULL and read back as null. For the INSERT, 2 is the
            // records changed, and for the SELECT it is the rows read.
            Assert.Equal(2, idomi.EjecutarSQL(new object[] { "INSERT INTO consultas VALUES (?1, ?2), (?3, ?4)", 1, "uno", 2, null }, out dataOut, out error));
            Assert.Equal(2, idomi.EjecutarSQL(new object[] { "SELECT * FROM consultas" }, out dataOut, out error));
            Assert.Equal(new object[] { new object[] { 1L, "uno" }, new object[] { 2L, null } }, dataOut);

            // The misspelled keyword makes SQLite fail, which returns -1 with SQLite's message in
            // error instead of throwing.
            Assert.Equal(-1, idomi.EjecutarSQL(new object[] { "SELEC 1" }, out dataOut, out error));
            Assert.Contains("syntax error", error);
        }

        [Fact]
        public void GenerarRmtReturnsTheServersResult()
        {
            // The server's result is the number of values sent, 3.
            Assert.Equal(3, LogIn(Server, "ana").GenerarRMT(new object[] { "RMT", 2026, "12" }));
        }

        [Fact]
        public async Task ProcesarRunsToItsEndWhileProgresoIsPolled()
        {
            // Two sessions are used because a KNmIdomi is busy while Procesar runs. Progress is
            // kept on the server by process name, so eva's session sees ana's process.
            KNmIdomi worker = LogIn(Server, "ana"), watcher = LogIn(Server, "eva");
            object dataOut, progressOut;
            string error, progressError;
            // 10 steps of 100 ms take about a second, while polling every 50 ms should catch at
            // least one percentage between 1 and 99.
            Task<int> run = Task.Run(() => worker.Procesar(new object[] { "largo", 10 }, out dataOut, out error));
            int seen = 0;
            while (!run.IsCompleted)
            {
                int percent = watcher.Progreso(new object[] { "largo" }, out progressOut, out progressError);
                if (percent > 0 && percent < 100)
                    seen = percent;
                await Task.Delay(50);
            }
            Assert.Equal(1, await run);
            Assert.InRange(seen, 1, 99);
            // Once finished, the progress is {10, 10}, which gives 10 * 100 / 10 = 100 percent.
            Assert.Equal(100, watcher.Progreso(new object[] { "largo" }, out progressOut, out progressError));
            Assert.Equal(new object[] { 10, 10 }, progressOut);
        }

        [Fact]
        public void ServerFaultIsComExceptionWithItsText()
        {
            object dataOut;
            // No login was made, so the server answers with a fault, and KNmIdomi raises it as
            // COMException with the fault's text.
            var ex = Assert.Throws<COMException>(() => Connect(Server).Generic(new object[0], out dataOut));
            Assert.Equal("Sesión no iniciada", ex.Message);
        }

        [Fact]
        public void DisposeClosesTheChannel()
        {
            KNmIdomi idomi = LogIn(Server, "ana");
            idomi.Dispose();
            // Calls after Dispose fail as COMException whose message names
            // ObjectDisposedException.
            var ex = Assert.Throws<COMException>(() => idomi.BuscarFechaServidor());
            Assert.Contains("ObjectDisposedException", ex.Message);
        }
    }
}
