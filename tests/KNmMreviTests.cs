/*
 * Runs KNmMrevi against a ServidorApp host opened in the test process, checking each client method
 * through a live net.tcp session and the server's in-memory SQLite database. Servidor is the xUnit
 * class fixture: it picks a free loopback port, opens the host with the single user ana, and can
 * restart it to drop every session. Each test logs in through Conectar inside a using block, so
 * its session is closed even when an assertion fails, and reads outputs back through the shared
 * fields. The database lives for the whole process, so each test creates its tables under a name
 * no other test uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using AppServer;
using Xunit;

namespace KNmMreviBD.Tests
{
    /// <summary>
    /// The stand-in app server, opened in the test process on a free loopback port, as the tests'
    /// KNmMrevi reaches it through its own ServiceWrapper channel.
    /// </summary>
    public class Servidor : IDisposable
    {
        public readonly string Puerto;
        private ServiceHost host;

        public Servidor()
        {
            // Port 0 lets the operating system choose a free loopback port; the listener is
            // stopped right after reading it, so that Abrir can bind the same number.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            this.Puerto = ((IPEndPoint)libre.LocalEndpoint).Port.ToString();
            libre.Stop();
            // Conectar logs in with this password, so the host starts with it.
            this.Reiniciar("secreto");
        }

        /// <summary>
        /// Drops every session, as a lost server would, and serves again on the same port with
        /// ana's password set to clave.
        /// </summary>
        public void Reiniciar(string clave)
        {
            // Null only on the first call, from the constructor.
            if (this.host != null)
            {
                // Closing the host ends the sessions of the clients still connected, which is how
                // Reiniciado makes a client lose its session.
                this.host.Close();
            }
            // Abrir keeps the static database once it exists, so tables and rows survive a
            // restart; only the user's password changes.
            this.host = ServidorApp.Abrir(int.Parse(this.Puerto), new Dictionary<string, string> { { "ana", clave } });
        }

        public void Dispose()
        {
            this.host.Close();
        }
    }

    public class KNmMreviTests : IClassFixture<Servidor>
    {
        private readonly Servidor servidor;
        /// <summary>
        /// The fields below receive the out and ref results of every call, so each test asserts on
        /// them right after the call that set them.
        /// </summary>
        private object datos;
        private string error;
        /// <summary>
        /// Starts as DBNull.Value; the AS_GetRecords tests expect it to come back as "".
        /// </summary>
        private object parametros = DBNull.Value;
        /// <summary>
        /// A non-empty owner value, so AS_GetParams can be checked to leave it unchanged.
        /// </summary>
        private object dueno = "dueno";
        private int cuenta;

        public KNmMreviTests(Servidor servidor)
        {
            this.servidor = servidor;
        }

        /// <summary>
        /// Logs in without asserting, so that a failed login still ends in the caller's Dispose:
        /// Mono's host accepts no new session while ten are open.
        /// </summary>
        private KNmMrevi Conectar()
        {
            KNmMrevi cliente = new KNmMrevi();
            cliente.Set_Appserver("localhost", this.servidor.Puerto);
            // The result is not checked here; tests that need it assert on datos and error, which
            // this call fills.
            cliente.ProgramLogin(new object[] { "ana", "secreto" }, out this.datos, out this.error);
            return cliente;
        }

        private object[] Sql(KNmMrevi cliente, params object[] entrada)
        {
            // Asserting the zero result makes a SQL error fail the test at this call; each element
            // of the returned array is one row as an object[].
            Assert.Equal(0, cliente.EjecutarSQL(entrada, out this.datos, out this.error));
            return (object[])this.datos;
        }

        [Fact]
        public void SetAppserverReachesTheServerAndTheUserLogsIn()
        {
            using (KNmMrevi cliente = this.Conectar())
            {
                Assert.Equal(new object[] { "ana" }, this.datos);
                Assert.Equal("", this.error);
                // Connecting again releases the channel it replaces, and with it the server session.
                ICommunicationObject anterior = (ICommunicationObject)typeof(KNmMrevi).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cliente);
                cliente.Set_Appserver("localhost", this.servidor.Puerto);
                // The channel captured before the second Set_Appserver must now be Closed.
                Assert.Equal(CommunicationState.Closed, anterior.State);
            }
        }

        [Fact]
        public void ProgramLoginRejectsAWrongPasswordWithTheServersText()
        {
            using (KNmMrevi cliente = new KNmMrevi())
            {
                cliente.Set_Appserver("localhost", this.servidor.Puerto);
                Assert.Equal(1, cliente.ProgramLogin(new object[] { "ana", "mala" }, out this.datos, out this.error));
                Assert.Equal("Usuario o clave no valida", this.error);
            }
        }

        [Fact]
        public void AsignaEmpresaSetsTheSessionsCompanyAndGenericForwardsItsData()
        {
            using (KNmMrevi cliente = this.Conectar())
            {
                cliente.AsignaEmpresa(new object[] { "E1" });
                // Generic returns the input count, 2, and the data is the session's user and
                // company followed by the inputs: ana, E1, x, 7.
                Assert.Equal(2, cliente.Generic(new object[] { "x", 7 }, out this.datos));
                Assert.Equal(new object[] { "ana", "E1", "x", 7 }, this.datos);
            }
        }

        [Fact]
        public void BuscarFechaServidorGivesTheServersDate()
        {
            using (KNmMrevi cliente = this.Conectar())
            {
                // The server runs in this process, so its DateTime.Now differs from the test's
                // only by the call's duration; a minute either side allows for slow runs.
                Assert.InRange(cliente.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            }
        }

        [Fact]
        public void ActualizarSalidasRecordsTheProgramLeft()
        {
            TextWriter consola = Console.Out;
            StringWriter salida = new StringWriter();
            using (KNmMrevi cliente = this.Conectar())
            {
                // The server in this process writes "salida USER PROGRAM" to Console.Out, so
                // output is captured only around the call and then restored.
                Console.SetOut(salida);
                cliente.ActualizarSalidas("NOMINA");
                Console.SetOut(consola);
            }
            Assert.Contains("salida ana NOMINA", salida.ToString());
        }

        [Fact]
        public void BuscarPathProgramaArregloGivesAPathForEachProgram()
        {
            using (KNmMrevi cliente = this.Conectar())
            {
                // ServidorApp appends ".exe " and the parameters to each program name; the user
                // type and code are not used in its answer.
                cliente.BuscarPathProgramaArreglo(new object[] { "NOMINA", "RMT" }, "-e", "A", "1", out this.datos);
                Assert.Equal(new object[] { "NOMINA.exe -e", "RMT.exe -e" }, this.datos);
            }
        }

        [Fact]
        public void GenerarRMTForwardsItsData()
        {
            using (KNmMrevi cliente = this.Conectar())
            {
                Assert.Equal(3, cliente.GenerarRMT(new object[] { 1, 2, 3 }));
            }
        }

        [Fact]
        public void EjecutarSQLReturnsTheRowsOrTheServersError()
        {
            using (KNmMrevi cliente = this.Conectar())
            {
                // 41 is bound to the ? mark, giving 42; SQLite returns integers as long, hence
                // 42L.
                Assert.Equal(new object[] { new object[] { 42L, "a" } }, this.Sql(cliente, "select ? + 1, 'a'", 41));
                // No table named nada is ever created, so EjecutarSQL returns 1 with SQLite's
                // message as the error.
                Assert.Equal(1, cliente.EjecutarSQL(new object[] { "select * from nada" }, out this.datos, out this.error));
                Assert.Contains("no such table", this.error);
            }
        }

        [Fact]
        public void AsGetProviderNamesListsTheTables()
        {
            using (KNmMrevi cliente = this.Conectar())
            {
                this.Sql(cliente, "create table proveedor (codigo)");
                Assert.Contains("proveedor", ((string)cliente.AS_GetProviderNames()).Split('\n'));
            }
        }

        [Fact]
        public void AsGetRecordsReturnsAtMostCountRows()
        {
            using (KNmMrevi cliente = this.Conectar())
            {
                this.Sql(cliente, "create table cargo (codigo, nombre)");
                this.Sql(cliente, "insert into cargo values (1, 'jefe'), (2, 'auxiliar')");
                // Count 1 keeps the first of the two rows, packed as its fields joined by a tab;
                // with a null CommandText the client still reads the whole table.
                Assert.Equal("1\tjefe", cliente.AS_GetRecords("cargo", 1, out this.cuenta, 0, null, ref this.parametros, ref this.dueno));
                Assert.Equal(1, this.cuenta);
                // Params went in as DBNull.Value and is expected back as "".
                Assert.Equal("", this.parametros);
            }
        }

        [Fact]
        public void AsApplyUpdatesInsertsRowsThatAsGetRecordsReturns()
        {
            using (KNmMrevi cliente = this.Conectar())
            {
                this.Sql(cliente, "create table sucursal (codigo, nombre)");
                // Each line of the delta inserts one row; with no failures ErrorCount is 0 and the
                // server's null answer reaches the client as DBNull.Value.
                Assert.Equal(DBNull.Value, cliente.AS_ApplyUpdates("sucursal", "1\tnorte\n2\tsur", 0, out this.cuenta, ref this.dueno));
                Assert.Equal(0, this.cuenta);
                // Count -1 takes every row, and an empty CommandText selects the whole table: two
                // lines, one a row.
                Assert.Equal("1\tnorte\n2\tsur", cliente.AS_GetRecords("sucursal", -1, out this.cuenta, 0, "", ref this.parametros, ref this.dueno));
                Assert.Equal(2, this.cuenta);
            }
        }

        [Fact]
        public void AsExecuteRunsTheCommandWithItsParams()
        {
            using (KNmMrevi cliente = this.Conectar())
            {
                this.Sql(cliente, "create table sede (codigo)");
                // A single value rather than an array; ServidorApp wraps a non-array Params in a
                // one-element array, so the insert binds 9.
                this.parametros = 9;
                cliente.AS_Execute("sede", "insert into sede values (?)", ref this.parametros, ref this.dueno);
                Assert.Equal(new object[] { new object[] { 9L } }, this.Sql(cliente, "select codigo from sede"));
            }
        }

        [Fact]
        public void AsGetParamsListsTheProvidersColumns()
        {
            using (KNmMrevi cliente = this.Conectar())
            {
                this.Sql(cliente, "create table empleado (codigo, nombre)");
                // The columns come back in table order, joined by newlines.
                Assert.Equal("codigo\nnombre", cliente.AS_GetParams("empleado", ref this.dueno));
                Assert.Equal("dueno", this.dueno);
            }
        }

        [Fact]
        public void AsDataRequestForwardsItsData()
        {
            using (KNmMrevi cliente = this.Conectar())
            {
                // The provider name comes first, then each data item, all joined by tabs.
                Assert.Equal("empleado\tx\t1", cliente.AS_DataRequest("empleado", new object[] { "x", 1 }));
            }
        }

        [Fact]
        public void AsRowRequestReturnsTheRowWithTheSameKey()
        {
            using (KNmMrevi cliente = this.Conectar())
            {
                this.Sql(cliente, "create table area (codigo, nombre)");
                this.Sql(cliente, "insert into area values (1, 'ventas'), (2, 'compras')");
                // Only the first tab field of Row, 2, is the key; the x after it does not affect
                // the match.
                Assert.Equal("2\tcompras", cliente.AS_RowRequest("area", "2\tx", 0, ref this.dueno));
            }
        }

        [Fact]
        public void DisposeReleasesTheChannel()
        {
            KNmMrevi cliente = this.Conectar();
            cliente.Dispose();
            // After Dispose every call is expected to throw COMException.
            Assert.Throws<COMException>(() => cliente.BuscarFechaServidor());
        }

        /// <summary>
        /// A logged-in client whose server session was lost, so that its next call is the first
        /// after the restart.
        /// </summary>
        private KNmMrevi Reiniciado(string clave)
        {
            // The client logs in before the restart, so its session is lost when the host closes.
            KNmMrevi cliente = this.Conectar();
            this.servidor.Reiniciar(clave);
            return cliente;
        }

        [Fact]
        public void AfterALostConnectionOnlyTheCallsThatReconnectReplayTheLogin()
        {
            using (KNmMrevi cliente = this.Reiniciado("secreto"))
            {
                // EjecutarSQL, the first call after the restart, is expected to reconnect, log in
                // again and succeed.
                Assert.Equal(new object[] { new object[] { 1L } }, this.Sql(cliente, "select 1"));
            }
            using (KNmMrevi cliente = this.Reiniciado("secreto"))
            {
                // Generic is expected not to reconnect, failing with this inactivity text instead.
                COMException ex = Assert.Throws<COMException>(() => cliente.Generic(new object[0], out this.datos));
                Assert.Contains("El tiempo de inactividad ha sido superado", ex.Message);
            }
            using (KNmMrevi cliente = this.Reiniciado("secreto"))
            {
                // A login after a lost session returns 0 with a non-empty error, the case Cliente
                // treats as a failed connection.
                Assert.Equal(0, cliente.ProgramLogin(new object[] { "ana", "secreto" }, out this.datos, out this.error));
                Assert.NotEqual("", this.error);
            }
            using (KNmMrevi cliente = this.Reiniciado("otra"))
            {
                // The password is now otra, so the replayed login with secreto fails and the
                // server's text becomes the exception message.
                COMException ex = Assert.Throws<COMException>(() => cliente.AS_GetRecords("x", -1, out this.cuenta, 0, "select 1", ref this.parametros, ref this.dueno));
                Assert.Equal("Usuario o clave no valida", ex.Message);
            }
            // Restores the password that later tests' Conectar sends, since the fixture is shared
            // by the whole class.
            this.servidor.Reiniciar("secreto");
        }

        [Fact]
        public void ServiceFaultsReachTheCallerAsCOMException()
        {
            using (KNmMrevi cliente = new KNmMrevi())
            {
                cliente.Set_Appserver("localhost", this.servidor.Puerto);
                // With no login, ServidorApp's session check fails, and its fault text arrives as
                // the COMException message.
                Assert.Equal("Sesion no iniciada", Assert.Throws<COMException>(() => cliente.BuscarFechaServidor()).Message);
            }
            using (KNmMrevi cliente = this.Conectar())
            {
                // An empty string is not an array, so it is bound as the only parameter of a
                // command on a missing table.
                this.parametros = "";
                COMException ex = Assert.Throws<COMException>(() => cliente.AS_Execute("x", "delete from nada", ref this.parametros, ref this.dueno));
                Assert.Contains("no such table", ex.Message);
            }
        }

        [Fact]
        public void DBNullAndScalarInputsAreWrappedAndOtherInputsFailTheirCast()
        {
            using (KNmMrevi cliente = this.Conectar())
            {
                this.parametros = 5;
                // The scalar 5 is bound to the single ? mark, and Params is expected back as ""
                // again.
                Assert.Equal("5", cliente.AS_GetRecords("x", -1, out this.cuenta, 0, "select ?", ref this.parametros, ref this.dueno));
                Assert.Equal("", this.parametros);
                Assert.Equal(1, cliente.Generic(DBNull.Value, out this.datos));
                // No AsignaEmpresa was made, so the company is null; the DBNull input arrives as
                // one empty-string item, and Generic counts 1.
                Assert.Equal(new object[] { "ana", null, "" }, this.datos);
                Assert.Equal("p\t", cliente.AS_DataRequest("p", DBNull.Value));
                // A plain string is neither an array nor DBNull, so these two calls are expected
                // to fail with InvalidCastException in the client, while GenerarRMT with the same
                // input is expected to give COMException.
                Assert.Throws<InvalidCastException>(() => cliente.Generic("x", out this.datos));
                Assert.Throws<InvalidCastException>(() => cliente.AS_DataRequest("p", "x"));
                Assert.Throws<COMException>(() => cliente.GenerarRMT("x"));
            }
        }
    }
}
