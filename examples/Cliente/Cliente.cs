using System;
using KNmMreviBD;

namespace Cliente
{
    /// <summary>
    /// Does what the COM client does, with new in place of the ProgId, which Linux cannot create.
    /// Cliente.exe HOST PORT USER PASSWORD [SQL]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            KNmMrevi servidor = new KNmMrevi();
            servidor.Set_Appserver(args[0], args[1]);
            object datos;
            string error;
            int resultado = servidor.ProgramLogin(new object[] { args[2], args[3] }, out datos, out error);
            Console.WriteLine(resultado + " " + error);
            // ProgramLogin also returns 0 when the connection fails, with the reason as the error text.
            if (resultado == 0 && error == "")
            {
                Console.WriteLine(servidor.BuscarFechaServidor());
                if (args.Length > 4)
                {
                    if (servidor.EjecutarSQL(new object[] { args[4] }, out datos, out error) != 0)
                    {
                        Console.WriteLine(error);
                    }
                    foreach (object[] fila in (object[])datos)
                    {
                        Console.WriteLine(string.Join("\t", fila));
                    }
                }
                servidor.ActualizarSalidas("Cliente");
            }
            servidor.Dispose();
        }
    }
}
