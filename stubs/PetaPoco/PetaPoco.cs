// Stand-in for PetaPoco, which no package registry here serves. It holds only the members that
// WindowsServiceCS calls, and does their real work over ADO.NET (DbProviderFactories).
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace PetaPoco
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableNameAttribute : Attribute
    {
        public TableNameAttribute(string tableName)
        {
            Value = tableName;
        }

        public string Value { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class Database
    {
        private readonly string _connectionString;
        private readonly DbProviderFactory _factory;

        public Database(string connectionString, string providerName)
        {
            _connectionString = connectionString;
            _factory = DbProviderFactories.GetFactory(providerName);
        }

        /// <summary>
        /// Runs the SQL exactly as given; PetaPoco by default adds a SELECT ... FROM clause when
        /// the SQL does not start with SELECT, which this stub does not.
        /// </summary>
        public List<T> Fetch<T>(string sql, params object[] args)
        {
            var columns = Columns(typeof(T));
            return Run(sql, args, cmd =>
            {
                var result = new List<T>();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        T poco = Activator.CreateInstance<T>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            PropertyInfo property;
                            // NULL giữ nguyên giá trị của thuộc tính
                            if (columns.TryGetValue(reader.GetName(i), out property) && !reader.IsDBNull(i))
                                property.SetValue(poco, ChangeType(reader.GetValue(i), property.PropertyType));
                        }
                        result.Add(poco);
                    }
                }
                return result;
            });
        }

        public int Execute(string sql, params object[] args)
        {
            return Run(sql, args, cmd => cmd.ExecuteNonQuery());
        }

        public object Insert(string tableName, string primaryKeyName, bool autoIncrement, object poco)
        {
            var all = Columns(poco.GetType());
            var columns = all.Where(c => !autoIncrement || !IsName(c.Key, primaryKeyName)).ToList();
            string sql = string.Format("INSERT INTO [{0}] ({1}) VALUES ({2})", tableName,
                string.Join(", ", columns.Select(c => "[" + c.Key + "]")), string.Join(", ", columns.Select((c, i) => "@" + i)));
            Execute(sql, columns.Select(c => c.Value.GetValue(poco)).ToArray());
            // Returns the key value the object already holds; with autoIncrement, PetaPoco reads
            // the new identity from the database and writes it into the key property, which this
            // stub does not.
            return all[primaryKeyName].GetValue(poco);
        }

        public int Update(string tableName, string primaryKeyName, object poco)
        {
            return Update(tableName, primaryKeyName, poco, null);
        }

        public int Update(string tableName, string primaryKeyName, object poco, IEnumerable<string> columns)
        {
            var all = Columns(poco.GetType());
            var set = all.Where(c => !IsName(c.Key, primaryKeyName) && (columns == null || columns.Any(n => IsName(n, c.Key)))).ToList();
            string sql = string.Format("UPDATE [{0}] SET {1} WHERE [{2}] = @{3}", tableName,
                string.Join(", ", set.Select((c, i) => "[" + c.Key + "] = @" + i)), primaryKeyName, set.Count);
            return Execute(sql, set.Select(c => c.Value.GetValue(poco)).Concat(new[] { all[primaryKeyName].GetValue(poco) }).ToArray());
        }

        public bool Exists<T>(string sqlCondition, params object[] args)
        {
            string tableName = typeof(T).GetCustomAttribute<TableNameAttribute>().Value;
            string sql = string.Format("SELECT COUNT(*) FROM [{0}] WHERE {1}", tableName, sqlCondition);
            return Run(sql, args, cmd => Convert.ToInt64(cmd.ExecuteScalar())) > 0;
        }

        private TResult Run<TResult>(string sql, object[] args, Func<DbCommand, TResult> action)
        {
            using (DbConnection connection = _factory.CreateConnection())
            {
                connection.ConnectionString = _connectionString;
                connection.Open();
                using (DbCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    // Binds each argument only by position, as @0, @1 and so on; PetaPoco can also
                    // take named arguments from an object's properties and expand a list argument
                    // into several parameters, which this stub does not.
                    for (int i = 0; i < args.Length; i++)
                    {
                        DbParameter parameter = cmd.CreateParameter();
                        parameter.ParameterName = "@" + i;
                        parameter.Value = args[i] ?? DBNull.Value;
                        cmd.Parameters.Add(parameter);
                    }
                    return action(cmd);
                }
            }
        }

        // Tên cột: [Column] hoặc tên thuộc tính, không phân biệt hoa thường
        private static Dictionary<string, PropertyInfo> Columns(Type type)
        {
            return type.GetProperties().ToDictionary(p => p.GetCustomAttribute<ColumnAttribute>()?.Name ?? p.Name, StringComparer.OrdinalIgnoreCase);
        }

        private static bool IsName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static object ChangeType(object value, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            return target.IsInstanceOfType(value) ? value : Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}
