/*
 * Holds small helpers and the generic PostgreSQL accessor that the table classes derive from.
 * BllBase<T> builds SQL from the table and key names given at construction. Reads go through
 * query, which fills a new T per row by matching column names to public properties, ignoring case.
 * Writes take their properties from properties, which reads and caches the table's columns, and
 * command binds them as @p0, @p1 and so on. Every database call opens and disposes its own
 * connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Npgsql;

namespace Angel.IOT3.Common.Utility
{
    public static class LogTxt
    {
        static readonly object writeLock = new object();

        /// <summary>
        /// Appends a line stamped with local time to log/yyyyMMdd.txt under the base directory. The
        /// lock orders writers within this process, and any exception is swallowed, so a failed
        /// write loses that line without the caller knowing.
        /// </summary>
        public static void Write(string text)
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
                lock (writeLock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + ".txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    public static class TimeSpanHelper
    {
        /// <summary>
        /// Gives whole seconds since 1970-01-01 UTC. Local and unspecified values are first
        /// converted to UTC, and the cast truncates, so 1.9 seconds past the epoch gives 1.
        /// </summary>
        public static long ConvertDataTimeLong(DateTime dt)
        {
            return (long)(dt.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}

namespace Angel.IOT3.Common
{
    public enum ModuleState { HasAdd = 1, Registered = 2 }

    public enum NodeHostFlag { GateWay = 3 }

    public static class JsonHelper
    {
        /// <summary>
        /// Each public property becomes a quoted string from its ToString text, and null gives an
        /// empty string, so ID 5 and a null Name give {"ID":"5","Name":""}.
        /// </summary>
        public static string ModelToJsonDefault(object model)
        {
            return "{" + string.Join(",", model.GetType().GetProperties().Select(p => "\"" + p.Name + "\":\"" + p.GetValue(model, null) + "\"")) + "}";
        }
    }

    /// <summary>
    /// 表的数据访问：给定的where条件原样使用，写入的值以参数传入
    /// </summary>
    public class BllBase<T> where T : new()
    {
        /// <summary>
        /// Lower-cased column names by table, read once and never refreshed. Because the field is
        /// static in a generic class, there is one cache per model type T.
        /// </summary>
        static readonly Dictionary<string, List<string>> tableColumns = new Dictionary<string, List<string>>();
        readonly string connectionString, table, key;

        public BllBase(string connectionString, string table, string key)
        {
            this.connectionString = connectionString;
            this.table = table;
            this.key = key;
        }

        public T GetModel(string strWhere)
        {
            return GetModel(strWhere, "");
        }

        /// <summary>
        /// Adds limit 1 and returns default(T), which is null for the model classes, when no row
        /// matches. A blank fields means select *.
        /// </summary>
        public T GetModel(string strWhere, string fields)
        {
            return query(strWhere, "", fields, 1).FirstOrDefault();
        }

        public List<T> GetModelList(string strWhere)
        {
            return GetModelList(strWhere, "");
        }

        public List<T> GetModelList(string strWhere, string fields)
        {
            return query(strWhere, "", fields, 0);
        }

        /// <summary>
        /// count comes back as bigint, which Convert.ToInt32 narrows, throwing above int.MaxValue.
        /// </summary>
        public int GetRecordCount(string strWhere)
        {
            using (NpgsqlConnection conn = open())
            using (NpgsqlCommand cmd = new NpgsqlCommand("select count(1) from " + table + where(strWhere), conn))
                return Convert.ToInt32(cmd.ExecuteScalar());
        }

        public int Add(T model)
        {
            return Add(model, "");
        }

        public int Add(T model, string fields)
        {
            List<PropertyInfo> props = valueProperties(fields);
            string sql = "insert into " + table + " (" + string.Join(",", props.Select(p => p.Name)) + ") values (" + string.Join(",", props.Select((p, i) => "@p" + i)) + ") returning " + key;
            using (NpgsqlConnection conn = open())
            using (NpgsqlCommand cmd = command(sql, conn, model, props))
                return Convert.ToInt32(cmd.ExecuteScalar());
        }

        public bool Update(T model)
        {
            List<PropertyInfo> props = valueProperties("");
            props.Add(typeof(T).GetProperty(key));
            return update(model, props, props.Count - 1, " where " + key + "=@p" + (props.Count - 1));
        }

        /// <summary>
        /// Every parameter here is a set column. A blank fields also sets the key, which properties
        /// does not drop, and a blank strWhere updates every row.
        /// </summary>
        public bool Update(T model, string strWhere, string fields)
        {
            List<PropertyInfo> props = properties(fields);
            return update(model, props, props.Count, where(strWhere));
        }

        /// <summary>
        /// A blank strWhere gives no where clause, so every row is deleted.
        /// </summary>
        public bool Delete(string strWhere)
        {
            using (NpgsqlConnection conn = open())
            using (NpgsqlCommand cmd = new NpgsqlCommand("delete from " + table + where(strWhere), conn))
                return cmd.ExecuteNonQuery() > 0;
        }

        protected List<T> query(string strWhere, string orderby, string fields, int top)
        {
            string sql = "select " + (string.IsNullOrWhiteSpace(fields) ? "*" : fields) + " from " + table + where(strWhere)
                + (string.IsNullOrWhiteSpace(orderby) ? "" : " order by " + orderby) + (top > 0 ? " limit " + top : "");
            List<T> list = new List<T>();
            using (NpgsqlConnection conn = open())
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
            using (NpgsqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    T model = new T();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Columns with no public property of that name, ignoring case, are
                        // skipped, and properties with no matching column keep their defaults.
                        PropertyInfo p = typeof(T).GetProperty(reader.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        if (p == null)
                            continue;
                        Type type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                        object value = reader.GetValue(i);
                        // NULL becomes "" for a string property and null otherwise. A non-nullable
                        // value type then skips SetValue below and keeps its default, such as 0.
                        if (value is DBNull)
                            value = type == typeof(string) ? "" : null;
                        else
                            value = Convert.ChangeType(value, type);
                        if (value != null || Nullable.GetUnderlyingType(p.PropertyType) != null)
                            p.SetValue(model, value, null);
                    }
                    list.Add(model);
                }
            }
            return list;
        }

        // 设置props的前count列，其余参数供whereSql使用
        bool update(T model, List<PropertyInfo> props, int count, string whereSql)
        {
            // For example, props Name, Port, ID with count 2 give set Name=@p0,Port=@p1, leaving
            // @p2 for whereSql.
            string sql = "update " + table + " set " + string.Join(",", props.Take(count).Select((p, i) => p.Name + "=@p" + i)) + whereSql;
            using (NpgsqlConnection conn = open())
            using (NpgsqlCommand cmd = command(sql, conn, model, props))
                return cmd.ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// Binds every entry of props by list position, including any entries past count. A null
        /// value is sent as DBNull, which writes NULL.
        /// </summary>
        NpgsqlCommand command(string sql, NpgsqlConnection conn, T model, List<PropertyInfo> props)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);
            for (int i = 0; i < props.Count; i++)
                cmd.Parameters.AddWithValue("p" + i, props[i].GetValue(model, null) ?? DBNull.Value);
            return cmd;
        }

        List<PropertyInfo> valueProperties(string fields)
        {
            return properties(fields).Where(p => !p.Name.Equals(key, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // 模型中属于该表的列；fields为空时取全部
        List<PropertyInfo> properties(string fields)
        {
            List<string> columns;
            // The first call for a table runs where 1=0, which returns no rows but still reports
            // the column names.
            lock (tableColumns)
            {
                if (!tableColumns.TryGetValue(table, out columns))
                {
                    columns = new List<string>();
                    using (NpgsqlConnection conn = open())
                    using (NpgsqlCommand cmd = new NpgsqlCommand("select * from " + table + " where 1=0", conn))
                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                        for (int i = 0; i < reader.FieldCount; i++)
                            columns.Add(reader.GetName(i).ToLower());
                    tableColumns[table] = columns;
                }
            }
            // Listed fields are trimmed, lower-cased and kept in the given order only if they are
            // columns. Columns that match no public property of T are then dropped, so " Port
            // ,Foo" yields only Port.
            IEnumerable<string> wanted = string.IsNullOrWhiteSpace(fields) ? columns : fields.Split(',').Select(f => f.Trim().ToLower()).Where(columns.Contains);
            return wanted.Select(c => typeof(T).GetProperty(c, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)).Where(p => p != null).ToList();
        }

        NpgsqlConnection open()
        {
            NpgsqlConnection conn = new NpgsqlConnection(connectionString);
            conn.Open();
            return conn;
        }

        static string where(string strWhere)
        {
            return string.IsNullOrWhiteSpace(strWhere) ? "" : " where " + strWhere;
        }
    }
}
