// Stand-in for the remote application server that KEd3teva calls over WCF. It serves the
// contract IKEd3tevaWCF at net.tcp://127.0.0.1:PORT/IKEd3tevaWCF, one service instance a session,
// and keeps its data in a SQLite file. Its sign-in checks no password.
// Usage: mono AppServer.exe PORT DATABASE
namespace AppServer
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.Text;
    using System.Threading;
    using KEd3tevaBD.ServiceReference;
    using Mono.Data.Sqlite;

    // Mono's WCF sends a FaultException's own message to the client only with
    // IncludeExceptionDetailInFaults; without it the client gets a generic text.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class Service : IKEd3tevaWCF
    {
        private static string database;
        private string user;
        private string company;

        public static void Main(string[] args)
        {
            ServiceHost host = Service.Open(args[0], args[1]);
            Console.WriteLine("Servidor escuchando en " + host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Creates the tables the server writes to when they are missing and opens the host on
        /// 127.0.0.1 at the given port.
        /// </summary>
        public static ServiceHost Open(string port, string databasePath)
        {
            Service.database = databasePath;
            Service.Fetch("create table if not exists salidas (programa text, usuario text, fecha text); "
                + "create table if not exists rmt (id integer primary key, empresa text, datos text, fecha text); "
                + "create table if not exists programas (codigo text, ruta text)", null);
            ServiceHost host = new ServiceHost(typeof(Service));
            host.AddServiceEndpoint(typeof(IKEd3tevaWCF), new NetTcpBinding(SecurityMode.None), "net.tcp://127.0.0.1:" + port + "/IKEd3tevaWCF");
            // Mono's default session limit is low, and a connection over it hangs while opening.
            host.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentSessions = 100 });
            host.Open();
            return host;
        }

        /// <summary>
        /// Runs sql with values bound as @p1, @p2… and returns the rows read, fields joined by
        /// tabs. For a statement that reads no rows, changed is the number of rows changed;
        /// otherwise it is -1.
        /// </summary>
        private static List<string> Run(string sql, object[] values, out int changed)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Service.database))
            {
                connection.Open();
                using (SqliteCommand command = new SqliteCommand(sql, connection))
                {
                    for (int i = 0; values != null && i < values.Length; i++)
                    {
                        command.Parameters.AddWithValue("@p" + (i + 1), values[i]);
                    }
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        List<string> rows = new List<string>();
                        string[] fields = new string[reader.FieldCount];
                        while (reader.Read())
                        {
                            for (int i = 0; i < fields.Length; i++)
                            {
                                fields[i] = Convert.ToString(reader.GetValue(i));
                            }
                            rows.Add(string.Join("\t", fields));
                        }
                        changed = fields.Length == 0 ? reader.RecordsAffected : -1;
                        return rows;
                    }
                }
            }
        }

        /// <summary>
        /// Run for the operations that report an SQL error as a fault.
        /// </summary>
        private static List<string> Fetch(string sql, object[] values)
        {
            try
            {
                int changed;
                return Service.Run(sql, values, out changed);
            }
            catch (SqliteException exception)
            {
                throw new FaultException(exception.Message);
            }
        }

        private static byte[] Packet(List<string> rows)
        {
            return Encoding.UTF8.GetBytes(string.Join("\n", rows));
        }

        private static string[] Lines(object packet)
        {
            return Encoding.UTF8.GetString((byte[]) packet).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static List<string> Columns(string table)
        {
            return Service.Fetch("select name from pragma_table_info(@p1)", new object[] { table });
        }

        private void CheckLogin()
        {
            if (this.user == null)
            {
                throw new FaultException("Debe iniciar sesión antes de usar el servidor");
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string name = (pDataIN == null || pDataIN.Length == 0) ? "" : Convert.ToString(pDataIN[0]);
            if (name.Length == 0)
            {
                pDataOUT = null;
                pStError = "Debe indicar el usuario";
                return 1;
            }
            this.user = name;
            pDataOUT = new object[] { name, OperationContext.Current.SessionId };
            pStError = "";
            return 0;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            this.CheckLogin();
            object[] values = new object[pDataIN.Length - 1];
            Array.Copy(pDataIN, 1, values, 0, values.Length);
            try
            {
                int changed;
                List<string> rows = Service.Run(Convert.ToString(pDataIN[0]), values, out changed);
                pDataOUT = changed < 0 ? rows.ConvertAll<object>(row => row).ToArray() : new object[] { changed };
                pStError = "";
                return 0;
            }
            catch (SqliteException exception)
            {
                pDataOUT = null;
                pStError = exception.Message;
                return 1;
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            this.CheckLogin();
            List<string> rows = Service.Fetch(CommandText.Length == 0 ? "select * from " + ProviderName : CommandText, Params);
            if (Count >= 0 && rows.Count > Count)
            {
                rows.RemoveRange(Count, rows.Count - Count);
            }
            RecsOut = rows.Count;
            return Service.Packet(rows);
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            this.CheckLogin();
            List<string> errors = new List<string>();
            foreach (string line in Service.Lines(Delta))
            {
                string[] fields = line.Split('\t');
                string[] marks = new string[fields.Length];
                for (int i = 0; i < marks.Length; i++)
                {
                    marks[i] = "@p" + (i + 1);
                }
                try
                {
                    int changed;
                    Service.Run("insert into " + ProviderName + " values (" + string.Join(", ", marks) + ")", fields, out changed);
                }
                catch (SqliteException exception)
                {
                    errors.Add(exception.Message.Replace("\r", "").Replace('\n', ' '));
                    if (MaxErrors >= 0 && errors.Count > MaxErrors)
                    {
                        break;
                    }
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : Service.Packet(errors);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            this.CheckLogin();
            Service.Fetch(CommandText, Params as object[] ?? new object[] { Params });
        }

        public object AS_GetProviderNames()
        {
            this.CheckLogin();
            return string.Join("\n", Service.Fetch("select name from sqlite_master where type = 'table' order by name", null));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            this.CheckLogin();
            return string.Join("\n", Service.Columns(ProviderName));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            this.CheckLogin();
            string key = Service.Lines(Row)[0].Split('\t')[0];
            string column = Service.Columns(ProviderName)[0];
            List<string> rows = Service.Fetch("select * from " + ProviderName + " where " + column + " = @p1", new object[] { key });
            return rows.Count == 0 ? null : Service.Packet(rows);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            this.CheckLogin();
            return string.Join("\t", Data);
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            this.CheckLogin();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            this.CheckLogin();
            Service.Fetch("insert into salidas (programa, usuario, fecha) values (@p1, @p2, @p3)", new object[] { pStCodProg, this.user, DateTime.Now });
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            this.CheckLogin();
            this.company = Convert.ToString(pDataIN[0]);
        }

        public int GenerarRMT(object[] pDataIN)
        {
            this.CheckLogin();
            List<string> id = Service.Fetch("insert into rmt (empresa, datos, fecha) values (@p1, @p2, @p3); select last_insert_rowid()",
                new object[] { this.company, string.Join("\t", pDataIN), DateTime.Now });
            return int.Parse(id[0]);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            this.CheckLogin();
            pDataOUT = new object[pArrPrograma.Length];
            for (int i = 0; i < pArrPrograma.Length; i++)
            {
                List<string> rows = Service.Fetch("select ruta from programas where codigo = @p1", new object[] { pArrPrograma[i] });
                pDataOUT[i] = rows.Count == 0 ? "" : rows[0];
            }
        }
    }
}
