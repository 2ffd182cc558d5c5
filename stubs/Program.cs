// Stand-ins for the outside servers that TordaDor calls, for running and testing it on one machine:
// SQL Server (the CMS and CPORT databases) over TDS, and Oracle CRM On Demand, the BAMv2 lead API
// and the NetSuite RESTlet over HTTP. Not the real servers: each holds the rows of seed.txt and what
// it is sent, answers from them, and prints one line for each thing it receives.

namespace TordaDor.Stubs
{
    /// <summary>
    /// Starts the stand-ins: the TDS server on 127.0.0.1:14330 and the HTTP stand-ins on
    /// 127.0.0.1:8089. Arguments: [seed file] [TDS port] [HTTP port].
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string seedFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "seed.txt");
            int tdsPort = args.Length > 1 ? int.Parse(args[1]) : 14330;
            int httpPort = args.Length > 2 ? int.Parse(args[2]) : 8089;

            Seed seed = new Seed(seedFile);
            new TdsServer(seed).Start(tdsPort);
            new HttpStubs(seed).Start(httpPort);
            Log("stand-ins ready: TDS on 127.0.0.1:" + tdsPort + ", HTTP on 127.0.0.1:" + httpPort);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Prints one line; the lines of concurrent calls do not interleave.
        /// </summary>
        public static void Log(string line)
        {
            lock (typeof(Program))
            {
                Console.WriteLine(line);
            }
        }
    }

    /// <summary>
    /// The seed rows by table; each row maps a column name to its text.
    /// </summary>
    public class Seed
    {
        private readonly Dictionary<string, List<Dictionary<string, string>>> tables = new Dictionary<string, List<Dictionary<string, string>>>();

        public Seed(string path)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                string[] parts = line.Split('|');
                Dictionary<string, string> row = new Dictionary<string, string>();
                foreach (string cell in parts.Skip(1))
                {
                    int eq = cell.IndexOf('=');
                    row[cell.Substring(0, eq)] = cell.Substring(eq + 1);
                }
                Rows(parts[0]).Add(row);
            }
        }

        /// <summary>
        /// The rows of a table; a table that the seed lacks is empty.
        /// </summary>
        public List<Dictionary<string, string>> Rows(string table)
        {
            lock (tables)
            {
                if (!tables.ContainsKey(table))
                {
                    tables[table] = new List<Dictionary<string, string>>();
                }
                return tables[table];
            }
        }

        /// <summary>
        /// Keeps a new row with the next identity of its table in idColumn and returns that identity.
        /// </summary>
        public int Insert(string table, string idColumn, Dictionary<string, string> row)
        {
            List<Dictionary<string, string>> rows = Rows(table);
            lock (rows)
            {
                rows.Add(row);
                row[idColumn] = rows.Count.ToString();
                return rows.Count;
            }
        }
    }
}
