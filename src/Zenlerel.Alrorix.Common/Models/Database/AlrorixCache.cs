/*
 * Row types for the local store. Dapper.Contrib maps each class to the table named in its Table
 * attribute. Where no Key attribute is given, it treats the property named ID as the generated
 * key, whose new value InsertAsync returns. DatabaseNames holds the SQLite file name.
 */
using Dapper.Contrib.Extensions;

namespace Zenlerel.Alrorix.Common.Models.Database
{
    [Table("Reader")]
    public class AlrorixReader
    {
        public int ID { get; set; }
        public string DeviceUid { get; set; }
        public string ReaderId { get; set; }
        public string PanelId { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public DateTime LastImportTime { get; set; }
        public DateTime? SentTime { get; set; }
    }

    [Table("Cardholder")]
    public class AlrorixCardholder
    {
        public int ID { get; set; }
        public string InternalCardholderId { get; set; }
        public string AlrorixCardholderId { get; set; }
        public DateTime LastModifiedTime { get; set; }
    }

    [Table("AlrorixKeys")]
    public class AlrorixKeys
    {
        public int ID { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Dapper matches column names to properties regardless of case, so the lower-case names
        /// here still map.
        /// </summary>
        public DateTime lastModifiedTime { get; set; }
    }

    [Table("AlrorixConfig")]
    public class AlrorixConfig
    {
        public int ID { get; set; }
        public string type { get; set; }
        public string config { get; set; }
        public DateTime lastModifiedTime { get; set; }
    }

    /// <summary>
    /// Holds the single Name column read back from a query.
    /// </summary>
    public class SqliteTableInfo
    {
        public string Name { get; set; }
    }

    public static class DatabaseNames
    {
        /// <summary>The SQLite database file.</summary>
        public const string Main = "Alrorix.db";
    }
}
