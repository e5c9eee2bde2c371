// Stand-in for the app server, which no registry serves: it answers each IKNmMreviWCF call from
// what it is sent and from one in-memory SQLite database, so that KNmMrevi's calls run here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Mono.Data.Sqlite;
using KNmMreviBD.ServiceReference;

namespace AppServer
{
    /// <summary>
    /// One instance a client session, so the login and the company belong to that session alone.
    /// Mono sends a plain FaultException's message only when exception details are included.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class ServidorApp : IKNmMreviWCF
    {
        /// <summary>
        /// One database for the life of the process, shared by every session and every host.
        /// </summary>
        private static SqliteConnection baseDatos;
        private static IDictionary<string, string> usuarios;
        private string usuario;
        private object empresa;

        /// <summary>
        /// Opens the host that Main and the tests use, with the users (name to password) who may log in.
        /// </summary>
        public static ServiceHost Abrir(int puerto, IDictionary<string, string> usuarios)
        {
            if (baseDatos == null)
            {
                baseDatos = new SqliteConnection("Data Source=:memory:");
                baseDatos.Open();
            }
            ServidorApp.usuarios = usuarios;
            // Mono's net.tcp listener can miss a connection that arrives just as it starts to wait,
            // until its wait, the receive timeout, ends. A short one makes it look again each
            // second; idle sessions stay open.
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.ReceiveTimeout = TimeSpan.FromSeconds(1);
            ServiceHost host = new ServiceHost(typeof(ServidorApp));
            host.AddServiceEndpoint(typeof(IKNmMreviWCF), binding, "net.tcp://localhost:" + puerto + "/IKNmMreviWCF");
            host.Open();
            return host;
        }

        /// <summary>
        /// Runs one SQL text with the values bound in order to its ? marks. A SQL error goes back
        /// to the client as a fault with SQLite's message.
        /// </summary>
        private static List<object[]> Consultar(string sql, object[] valores)
        {
            lock (baseDatos)
            {
                try
                {
                    using (SqliteCommand comando = new SqliteCommand(sql, baseDatos))
                    {
                        foreach (object valor in valores)
                        {
                            comando.Parameters.Add(new SqliteParameter { Value = valor });
                        }
                        List<object[]> filas = new List<object[]>();
                        using (SqliteDataReader lector = comando.ExecuteReader())
                        {
                            while (lector.Read())
                            {
                                object[] fila = new object[lector.FieldCount];
                                lector.GetValues(fila);
                                filas.Add(fila);
                            }
                        }
                        return filas;
                    }
                }
                catch (SqliteException ex)
                {
                    throw new FaultException(ex.Message);
                }
            }
        }

        /// <summary>
        /// A data packet of this stand-in is text: one line a row, its fields separated by tabs.
        /// </summary>
        private static string Paquete(IEnumerable<object[]> filas)
        {
            return string.Join("\n", filas.Select(fila => string.Join("\t", fila)));
        }

        private void Sesion()
        {
            if (this.usuario == null)
            {
                throw new FaultException("Sesion no iniciada");
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string clave;
            if (usuarios.TryGetValue((string)pDataIN[0], out clave) && clave == (string)pDataIN[1])
            {
                this.usuario = (string)pDataIN[0];
                pDataOUT = new object[] { this.usuario };
                pStError = "";
                return 0;
            }
            pDataOUT = new object[0];
            pStError = "Usuario o clave no valida";
            return 1;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            this.Sesion();
            this.empresa = pDataIN[0];
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            this.Sesion();
            pDataOUT = new object[] { this.usuario, this.empresa }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            this.Sesion();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            this.Sesion();
            Console.WriteLine("salida " + this.usuario + " " + pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            this.Sesion();
            pDataOUT = pArrPrograma.Select(programa => (object)(programa + ".exe " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            this.Sesion();
            return pDataIN.Length;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            this.Sesion();
            try
            {
                pDataOUT = Consultar((string)pDataIN[0], pDataIN.Skip(1).ToArray()).ToArray<object>();
                pStError = "";
                return 0;
            }
            catch (FaultException ex)
            {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return 1;
            }
        }

        public object AS_GetProviderNames()
        {
            this.Sesion();
            return string.Join("\n", Consultar("select name from sqlite_master where type = 'table'", new object[0]).Select(fila => fila[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            this.Sesion();
            return string.Join("\n", Consultar("select name from pragma_table_info(?)", new object[] { ProviderName }).Select(fila => fila[0]));
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            this.Sesion();
            List<object[]> filas = Consultar(CommandText == "" ? "select * from " + ProviderName : CommandText, Params);
            if (Count != -1)
            {
                filas = filas.Take(Count).ToList();
            }
            RecsOut = filas.Count;
            return Paquete(filas);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            this.Sesion();
            Consultar(CommandText, Params as object[] ?? new object[] { Params });
        }

        /// <summary>
        /// Inserts each line of the delta as one row, and keeps going past the lines that fail.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            this.Sesion();
            List<string> errores = new List<string>();
            foreach (string linea in Delta.ToString().Split('\n'))
            {
                string[] campos = linea.Split('\t');
                try
                {
                    Consultar("insert into " + ProviderName + " values (" + string.Join(", ", campos.Select(campo => "?")) + ")", campos);
                }
                catch (FaultException ex)
                {
                    errores.Add(ex.Message);
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : string.Join("\n", errores);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            this.Sesion();
            return string.Join("\t", new object[] { ProviderName }.Concat(Data));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            this.Sesion();
            string clave = Row.ToString().Split('\t')[0];
            return Paquete(Consultar("select * from " + ProviderName, new object[0]).Where(fila => Convert.ToString(fila[0]) == clave));
        }
    }

    public static class Program
    {
        /// <summary>
        /// AppServer.exe PORT USER=PASSWORD... serves until the process is stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            Dictionary<string, string> usuarios = new Dictionary<string, string>();
            foreach (string par in args.Skip(1))
            {
                string[] partes = par.Split(new[] { '=' }, 2);
                usuarios[partes[0]] = partes[1];
            }
            ServidorApp.Abrir(int.Parse(args[0]), usuarios);
            Console.WriteLine("AppServer escucha en net.tcp://localhost:" + args[0] + "/IKNmMreviWCF");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
