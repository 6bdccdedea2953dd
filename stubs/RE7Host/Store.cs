// Stand-in for the host CRM's database: one SQLite file, made from seed.sql when it is new. The object
// model and the data sets read and write the same rows through it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace RE7Host
{
    public sealed class Store : IDisposable
    {
        readonly SqliteConnection connection;

        public Store(string path)
        {
            bool create = !File.Exists(path);
            connection = new SqliteConnection("Data Source=" + path);
            connection.Open();
            if (create)
            {
                using (var seed = new StreamReader(typeof(Store).Assembly.GetManifestResourceStream("RE7Host.seed.sql")))
                {
                    Execute(seed.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// Binds args to @p0, @p1, … and named pairs ("@name", value) given as KeyValuePairs.
        /// </summary>
        public SqliteCommand Command(string sql, params object[] args)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                var pair = args[i] as KeyValuePair<string, object>?;
                command.Parameters.AddWithValue(pair.HasValue ? pair.Value.Key : "@p" + i, (pair.HasValue ? pair.Value.Value : args[i]) ?? DBNull.Value);
            }
            return command;
        }

        public int Execute(string sql, params object[] args)
        {
            using (var command = Command(sql, args))
            {
                return command.ExecuteNonQuery();
            }
        }

        public object Scalar(string sql, params object[] args)
        {
            using (var command = Command(sql, args))
            {
                return Value(command.ExecuteScalar());
            }
        }

        public List<Dictionary<string, object>> Rows(string sql, params object[] args)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var command = Command(sql, args))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = Value(reader.GetValue(i));
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        public List<object[]> Table(SqliteCommand command)
        {
            var rows = new List<object[]>();
            using (command)
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                    {
                        row[i] = Value(reader.GetValue(i));
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        public Dictionary<string, object> Row(string sql, params object[] args)
        {
            return Rows(sql, args).FirstOrDefault();
        }

        /// <summary>
        /// Writes the given columns of a row: inserts when id is 0 and returns the new id.
        /// </summary>
        public int Save(string table, string key, int id, IDictionary<string, object> values)
        {
            var columns = values.Keys.Where(c => !string.Equals(c, key, StringComparison.OrdinalIgnoreCase)).ToList();
            var args = columns.Select((c, i) => (object)new KeyValuePair<string, object>("@c" + i, values[c])).ToList();
            if (id > 0)
            {
                if (columns.Count > 0)
                {
                    args.Add(new KeyValuePair<string, object>("@id", id));
                    Execute(string.Format("UPDATE {0} SET {1} WHERE {2} = @id", table,
                        string.Join(", ", columns.Select((c, i) => c + " = @c" + i)), key), args.ToArray());
                }
                return id;
            }
            Execute(columns.Count == 0 ? string.Format("INSERT INTO {0} DEFAULT VALUES", table) :
                string.Format("INSERT INTO {0} ({1}) VALUES ({2})", table, string.Join(", ", columns), string.Join(", ", columns.Select((c, i) => "@c" + i))),
                args.ToArray());
            return (int)Scalar("SELECT last_insert_rowid()");
        }

        /// <summary>
        /// Values come back as the host's VARIANTs do: null for NULL, Int32 for whole numbers.
        /// </summary>
        static object Value(object value)
        {
            if (value is DBNull)
            {
                return null;
            }
            if (value is long)
            {
                return (int)(long)value;
            }
            return value;
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}
