// Stand-in for the application server: the operations of one session, each result computed from
// its input. SQL runs on the host's in-memory SQLite database, with values bound as parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using KNmIdomiBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace AppServer
{
    /// <summary>
    /// Stand-in for the application server's session: a user, set by ProgramLogin, and a company.
    /// </summary>
    public class AppServerSession : IAppServerWcf
    {
        readonly AppServerHost host;
        object company;

        public AppServerSession(AppServerHost host)
        {
            this.host = host;
        }

        public string User { get; private set; }

        /// <summary>
        /// Runs sql with values bound in order to ?1, ?2, … and returns its rows, each an object[]
        /// with SQL NULL as null; count is the rows read, or the records changed by a statement that
        /// reads none.
        /// </summary>
        List<object> Run(string sql, IEnumerable<object> values, out int count)
        {
            var rows = new List<object>();
            lock (host.Database)
            {
                using (SqliteCommand command = host.Database.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (object value in values)
                        command.Parameters.AddWithValue("?" + (command.Parameters.Count + 1), value ?? DBNull.Value);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            for (int i = 0; i < row.Length; i++)
                                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            rows.Add(row);
                        }
                        count = reader.FieldCount > 0 ? rows.Count : reader.RecordsAffected;
                    }
                }
            }
            return rows;
        }

        static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        object[] Column(string sql, params object[] values)
        {
            return Run(sql, values, out _).Select(row => ((object[])row)[0]).ToArray();
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            var errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                if (MaxErrors >= 0 && errors.Count > MaxErrors)
                    break;
                try
                { Run("INSERT INTO " + Quote(ProviderName) + " VALUES (" + string.Join(", ", row.Select((v, i) => "?" + (i + 1))) + ")", row, out _); }
                catch (SqliteException ex)
                { errors.Add(ex.Message); }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            // The library sends a single "" for no params.
            object[] values = Params.Length == 1 && "".Equals(Params[0]) ? new object[0] : Params;
            List<object> rows = Run(CommandText == "" ? "SELECT * FROM " + Quote(ProviderName) : CommandText, values, out _);
            if (Count >= 0 && rows.Count > Count)
                rows.RemoveRange(Count, rows.Count - Count);
            RecsOut = rows.Count;
            return rows.ToArray();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Data;
        }

        /// <summary>
        /// The contract declares no known types for this operation, so the names go back as one
        /// comma-separated string.
        /// </summary>
        public object AS_GetProviderNames()
        {
            return string.Join(",", Column("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name"));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Column("SELECT name FROM pragma_table_info(?1) ORDER BY cid", ProviderName);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            object first = ((object[])AS_GetParams(ProviderName, ref OwnerData))[0];
            return Run("SELECT * FROM " + Quote(ProviderName) + " WHERE " + Quote((string)first) + " = ?1", new[] { Row }, out _).FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Run(CommandText, Params as object[] ?? new[] { Params }, out _);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string user = pDataIN != null && pDataIN.Length > 0 ? Convert.ToString(pDataIN[0]) : "";
            string password = pDataIN != null && pDataIN.Length > 1 ? Convert.ToString(pDataIN[1]) : "";
            if (user == "" || password == "")
            {
                pDataOUT = null;
                pStError = "Usuario o clave no válidos";
                return 1;
            }
            User = user;
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = new object[] { User, company }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Console.WriteLine("Salida de " + User + " del programa " + pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(code => (object)("Programas/" + code + ".exe")).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Console.WriteLine("RMT: " + string.Join(" ", pDataIN));
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            company = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            try
            {
                int count;
                pDataOUT = Run((string)pDataIN[0], pDataIN.Skip(1), out count).ToArray();
                pStError = "";
                return count;
            }
            catch (SqliteException ex)
            {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return -1;
            }
        }

        public int Procesar(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            int steps = Convert.ToInt32(pDataIn[1]);
            int[] progress = { 0, steps };
            host.Processes[Convert.ToString(pDataIn[0])] = progress;
            for (int done = 1; done <= steps; done++)
            {
                Thread.Sleep(100);
                progress[0] = done;
            }
            pDataOut = new object[] { pDataIn[0], steps };
            pStError = "";
            return 1;
        }

        public int Progreso(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            int[] progress;
            if (!host.Processes.TryGetValue(Convert.ToString(pDataIn[0]), out progress))
            {
                pDataOut = null;
                pStError = "Proceso no encontrado";
                return 0;
            }
            pDataOut = new object[] { progress[0], progress[1] };
            pStError = "";
            return progress[1] == 0 ? 100 : progress[0] * 100 / progress[1];
        }
    }
}
