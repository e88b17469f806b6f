/*
 * Runs KNmIdomi from the command line against the server at HOST and PORT. It logs in and stops if
 * the result is not 0, then selects the company given or "01". It then recreates a table, inserts
 * two rows and reads them back twice, once through EjecutarSQL and once through AS_GetRecords,
 * printing each step.
 */
using System;

using KNmIdomiBD;

namespace Example
{
    /// <summary>
    /// Does the desktop client's part, which it does through COM: creates KNmIdomi, points it at
    /// the application server, logs in and reads data.
    /// Usage: dotnet run --project example -- HOST PORT USER PASSWORD [COMPANY]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // Leaving the using block disposes KNmIdomi, and its calls fail after that.
            using (var idomi = new KNmIdomi())
            {
                idomi.Set_Appserver(args[0], args[1]);
                object dataOut;
                string error;
                int result = idomi.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error);
                Console.WriteLine("Login: " + result + " " + error);
                if (result != 0)
                    return;

                string company = args.Length > 4 ? args[4] : "01";
                idomi.AsignaEmpresa(new object[] { company });
                Console.WriteLine("Empresa: " + company);
                Console.WriteLine("Fecha del servidor: " + idomi.BuscarFechaServidor());

                idomi.EjecutarSQL(new object[] { "DROP TABLE IF EXISTS ejemplo; CREATE TABLE ejemplo (id INTEGER, nombre TEXT)" }, out dataOut, out error);
                // ?1 to ?4 bind the values after the SQL text in order, which gives the rows (1,
                // uno) and (2, dos); count is the number of records changed, 2.
                int count = idomi.EjecutarSQL(new object[] { "INSERT INTO ejemplo VALUES (?1, ?2), (?3, ?4)", 1, "uno", 2, "dos" }, out dataOut, out error);
                Console.WriteLine("Filas insertadas: " + count);
                idomi.EjecutarSQL(new object[] { "SELECT * FROM ejemplo" }, out dataOut, out error);
                Console.WriteLine("EjecutarSQL:");
                Print(dataOut);

                object parameters = DBNull.Value, ownerData = null;
                int recsOut;
                // -1 asks for every row, and a null command text with DBNull parameters reads the
                // whole of the table named.
                object records = idomi.AS_GetRecords("ejemplo", -1, out recsOut, 0, null, ref parameters, ref ownerData);
                Console.WriteLine("AS_GetRecords: " + recsOut + " filas");
                Print(records);
            }
        }

        static void Print(object rows)
        {
            foreach (object[] row in (object[])rows)
                Console.WriteLine("  " + string.Join(", ", row));
        }
    }
}
