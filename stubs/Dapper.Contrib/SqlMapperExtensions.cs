// Stand-in for Dapper.Contrib (not served by the registries here): [Table], [Write(false)] and the
// InsertAsync, UpdateAsync and DeleteAsync extensions over Dapper, keyed by the property named Id
// (any case). Names are quoted with [ ], which both SQLite and SQL Server take.
using System.Collections.Concurrent;
using System.Data;
using System.Reflection;

namespace Dapper.Contrib.Extensions
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string name) => Name = name;

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class WriteAttribute : Attribute
    {
        public WriteAttribute(bool write) => Write = write;

        public bool Write { get; }
    }

    public static class SqlMapperExtensions
    {
        private record Mapping(string Table, PropertyInfo Key, PropertyInfo[] Columns);

        private static readonly ConcurrentDictionary<Type, Mapping> Mappings = new();

        /// <summary>Inserts every written column but the key, sets the key to the new id and returns it.</summary>
        public static async Task<int> InsertAsync<T>(this IDbConnection connection, T entity) where T : class
        {
            var map = MappingOf(typeof(T));
            var names = string.Join(", ", map.Columns.Select(c => $"[{c.Name}]"));
            var values = string.Join(", ", map.Columns.Select(c => "@" + c.Name));
            var newId = connection.GetType().Name.StartsWith("Sqlite") ? "SELECT last_insert_rowid()" : "SELECT CAST(SCOPE_IDENTITY() AS INT)";
            var id = await connection.ExecuteScalarAsync<int>($"INSERT INTO [{map.Table}] ({names}) VALUES ({values}); {newId}", entity);
            map.Key.SetValue(entity, Convert.ChangeType(id, Nullable.GetUnderlyingType(map.Key.PropertyType) ?? map.Key.PropertyType));
            return id;
        }

        /// <summary>Writes every written column of the row with the entity's key; false when no row has it.</summary>
        public static async Task<bool> UpdateAsync<T>(this IDbConnection connection, T entity) where T : class
        {
            var map = MappingOf(typeof(T));
            var sets = string.Join(", ", map.Columns.Select(c => $"[{c.Name}] = @{c.Name}"));
            return await connection.ExecuteAsync($"UPDATE [{map.Table}] SET {sets} WHERE [{map.Key.Name}] = @{map.Key.Name}", entity) > 0;
        }

        /// <summary>Deletes the row with the entity's key; false when no row has it.</summary>
        public static async Task<bool> DeleteAsync<T>(this IDbConnection connection, T entity) where T : class
        {
            var map = MappingOf(typeof(T));
            return await connection.ExecuteAsync($"DELETE FROM [{map.Table}] WHERE [{map.Key.Name}] = @{map.Key.Name}", entity) > 0;
        }

        private static Mapping MappingOf(Type type) => Mappings.GetOrAdd(type, t =>
        {
            var properties = t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite).ToArray();
            var key = properties.FirstOrDefault(p => string.Equals(p.Name, "Id", StringComparison.OrdinalIgnoreCase))
                      ?? throw new InvalidOperationException($"{t.Name} has no Id property");
            var columns = properties.Where(p => p != key && p.GetCustomAttribute<WriteAttribute>()?.Write != false).ToArray();
            return new Mapping(t.GetCustomAttribute<TableAttribute>()?.Name ?? t.Name, key, columns);
        });
    }
}
