/*
 * Provides SQL Server data access through Dapper. It also builds and migrates the schema the rest
 * of the program uses. The connection string is read from configuration once, in the constructor.
 * Every public operation then opens its own connection, runs one command and disposes the
 * connection, so no connection or transaction lives across calls. InitPacsDatabase must run before
 * the other methods can rely on the tables. It creates any missing table from a built-in create
 * statement, then runs in-place migrations that bring older schemas up to date. Because migrations
 * run last, tables that were just created already match and are left alone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using Zenlerel.Alrorix.Common.Configuration;
using Zenlerel.Alrorix.Common.Configuration.Abstractions;
using Zenlerel.Alrorix.Common.Interfaces.Database;
using log4net;

namespace Zenlerel.Alrorix.Data.SqlServer.Data;

public class SqlServerDataCommand<T> : IDataCommand<T>
{
    /// <summary>
    /// Logger named after the declaring class, shared by every instance.
    /// </summary>
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType!);
    
    private readonly string _connectionString;
    private RootConfig _config;
    private readonly IConfigHandler<RootConfig> _configHandler;

    /// <summary>
    /// The connection string is fixed for the life of this object, so later configuration changes
    /// are not picked up by an existing instance.
    /// </summary>
    public SqlServerDataCommand(IConfigHandler<RootConfig> configHandler)
    {
        _configHandler = configHandler;
        _config = _configHandler.Get();
        _connectionString = _config.SqlServerConnectionString;
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it. Every caller in this class
    /// does so with a using block.
    /// </summary>
    private async Task<SqlConnection> GetOpenConnectionAsync()
    {
        SqlConnection connection = new SqlConnection(_connectionString);

        await connection.OpenAsync();

        return connection;
    }
    
    /// <summary>
    /// Creates the tables before migrating them, so each migration query always finds its table.
    /// Running it again on a complete schema only issues the existence checks and the migration
    /// lookups.
    /// </summary>
    public async Task InitPacsDatabase()
    {
        Log.Info("Initializing SQL Server Database...");

        using (SqlConnection connection = await GetOpenConnectionAsync())
        {
            // None of the create statements declares a foreign key, so the order of this list does
            // not constrain creation.
            var requiredTables = new[] { 
                "AlrorixConfig", 
                "AccessEvent", 
                "HardwareEvent", 
                "Reader", 
                "Cardholder", 
                "AlrorixKeys" 
            };
            
            // The existence check matches on table name only, so a table of that name in any
            // schema counts as present and is not created.
            foreach (var table in requiredTables)
            {
                // Check if table exists
                var exists = await connection.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @TableName", 
                    new { TableName = table });
                
                if (exists == 0)
                {
                    Log.Debug($"Table {table} not found, creating it.");
                    
                    // Get the SQL Server specific create table statement
                    var createStatement = GetCreateStatementForTable(table);
                    
                    // A name with no case in GetCreateStatementForTable yields an empty string and
                    // is skipped without an error.
                    if (!string.IsNullOrEmpty(createStatement))
                    {
                        await connection.ExecuteAsync(createStatement);
                    }
                }
            }
            
            // Perform schema validation and migrations for existing tables
            await ApplySchemaMigrations(connection);
        }

        Log.Info("Database initialization complete.");
    }

    /// <summary>
    /// Each step reads the current column metadata before altering anything, so a step whose target
    /// is already in its final form does nothing.
    /// </summary>
    private async Task ApplySchemaMigrations(SqlConnection connection)
    {
        // Any migration error is logged and rethrown, so InitPacsDatabase fails instead of
        // reporting success with the schema only partly migrated.
        try
        {
            Log.Debug("Checking for schema migrations...");
            
            // Check if AlrorixConfig.config column needs to be converted to varchar(max)
            var configColumnInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(
                @"SELECT CHARACTER_MAXIMUM_LENGTH 
                      FROM INFORMATION_SCHEMA.COLUMNS 
                      WHERE TABLE_NAME = 'AlrorixConfig' 
                        AND COLUMN_NAME = 'config'");
            
            // SQL Server reports -1 for varchar(max), so already-migrated columns are skipped. The
            // lookup returns no row when the table or column is absent, and that is skipped too.
            // For example, varchar(4000) reports 4000 and a text column reports 2147483647, and
            // both are altered to varchar(max).
            if (configColumnInfo != null && 
                configColumnInfo.CHARACTER_MAXIMUM_LENGTH != null && 
                configColumnInfo.CHARACTER_MAXIMUM_LENGTH != -1)
            {
                Log.Info($"Updating AlrorixConfig.config column from varchar({configColumnInfo.CHARACTER_MAXIMUM_LENGTH}) to varchar(max)");
                
                // Modify the column to varchar(max)
                await connection.ExecuteAsync("ALTER TABLE AlrorixConfig ALTER COLUMN config varchar(max) null");
                
                Log.Info("Successfully updated AlrorixConfig.config column size");
            }
            
            // Check if HardwareEvent.details column needs to be converted to varchar(max)
            var detailsColumnInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(
                @"SELECT CHARACTER_MAXIMUM_LENGTH 
                      FROM INFORMATION_SCHEMA.COLUMNS 
                      WHERE TABLE_NAME = 'HardwareEvent' 
                        AND COLUMN_NAME = 'details'");
            
            // Same rule as the config column: a missing row or -1 skips the alter, and any other
            // length triggers it.
            if (detailsColumnInfo != null && 
                detailsColumnInfo.CHARACTER_MAXIMUM_LENGTH != null && 
                detailsColumnInfo.CHARACTER_MAXIMUM_LENGTH != -1)
            {
                Log.Info($"Updating HardwareEvent.details column from varchar({detailsColumnInfo.CHARACTER_MAXIMUM_LENGTH}) to varchar(max)");
                
                // Modify the column to varchar(max)
                await connection.ExecuteAsync("ALTER TABLE HardwareEvent ALTER COLUMN details varchar(max) null");
                
                Log.Info("Successfully updated HardwareEvent.details column size");
            }
            
            // Check if Reader.status column has wrong data type (integer instead of varchar)
            var statusColumnInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(
                @"SELECT DATA_TYPE 
                      FROM INFORMATION_SCHEMA.COLUMNS 
                      WHERE TABLE_NAME = 'Reader' 
                        AND COLUMN_NAME = 'status'");
            
            // DATA_TYPE must equal exactly "int" to trigger the rebuild. A varchar status reports
            // "varchar" and is left alone.
            if (statusColumnInfo != null && statusColumnInfo.DATA_TYPE == "int")
            {
                Log.Info("Reader table has incorrect status column type. Recreating table with correct schema.");
                
                // Drop and recreate the Reader table with correct schema
                await connection.ExecuteAsync("DROP TABLE Reader");
                // The table is dropped and then rebuilt from the current create statement, which
                // defines status as varchar(100). Existing Reader rows are not copied into the new
                // table.
                await connection.ExecuteAsync(GetCreateStatementForTable("Reader"));
                
                Log.Info("Successfully recreated Reader table with varchar status column");
            }
            
            Log.Debug("Schema migrations completed");
        }
        catch (Exception ex)
        {
            Log.Error("Error during schema migration", ex);
            throw;
        }
    }
    
    /// <summary>
    /// The templates use INTEGER PRIMARY KEY AUTOINCREMENT and text columns, and Replace rewrites
    /// them into SQL Server syntax. Replace matches exact text, including the column padding, so
    /// editing a template's spacing without editing its Replace argument leaves the old fragment in
    /// the statement.
    /// </summary>
    private string GetCreateStatementForTable(string tableName)
    {
        switch (tableName)
        {
            // The identity becomes INT IDENTITY(1,1) here and in AlrorixKeys. The event, Reader
            // and Cardholder tables get BIGINT. The text config column becomes varchar(max), the
            // same type the migration produces for older databases.
            case "AlrorixConfig":
                return @"create table AlrorixConfig
                (
                    ID                  INTEGER PRIMARY KEY AUTOINCREMENT,
                    type                varchar(100) not null,
                    config              text null,
                    lastModifiedTime    datetime not null                  
                )".Replace("INTEGER PRIMARY KEY AUTOINCREMENT", "INT PRIMARY KEY IDENTITY(1,1)").Replace("config              text null", "config              varchar(max) null");

            case "AccessEvent":
                return @"create table AccessEvent
                (
                    ID              INTEGER PRIMARY KEY AUTOINCREMENT,
                    type            varchar(100) not null,
                    arrivalTime     datetime not null,
                    eventId         varchar(100) not null,
                    badgeId         varchar(100) not null,
                    cardholderUid   varchar(100) null,
                    deviceUid       varchar(100) null,
                    deviceId        varchar(100) null,                    
                    panelId         varchar(100) null,
                    direction       varchar(100) not null,
                    receivedTime    datetime not null,
                    sentTime        datetime null,
                    retryCount      int default 0
                )".Replace("INTEGER PRIMARY KEY AUTOINCREMENT", "BIGINT PRIMARY KEY IDENTITY(1,1)");
                
            // The details column is rewritten from text to varchar(max), matching what
            // ApplySchemaMigrations enforces on existing tables.
            case "HardwareEvent":
                return @"create table HardwareEvent
                (
                    ID              INTEGER PRIMARY KEY AUTOINCREMENT,
                    type            varchar(100) not null,
                    arrivalTime     datetime not null,
                    eventId         varchar(100) not null,
                    deviceUid       varchar(100) not null,
                    subdeviceId     varchar(100) null,
                    deviceId        varchar(100) null,
                    panelId         varchar(100) not null,
                    eventText       varchar(100) not null,
                    details         text null,
                    receivedTime    datetime not null,
                    sentTime        datetime null,
                    retryCount      int default 0
                )".Replace("INTEGER PRIMARY KEY AUTOINCREMENT", "BIGINT PRIMARY KEY IDENTITY(1,1)").Replace("details         text null", "details         varchar(max) null");
                
            case "Reader":
                return @"create table Reader
                (
                    ID              INTEGER PRIMARY KEY AUTOINCREMENT,
                    deviceUid       varchar(100) not null,
                    readerId        varchar(100) not null,
                    panelId         varchar(100) null,
                    description     varchar(100) not null,
                    status          varchar(100) not null,
                    lastImportTime  datetime not null,
                    sentTime    datetime null
                )".Replace("INTEGER PRIMARY KEY AUTOINCREMENT", "BIGINT PRIMARY KEY IDENTITY(1,1)")
                 .Replace("status          integer not null", "status          varchar(100) not null");
                
            case "Cardholder":
                return @"create table Cardholder
                (
                    ID                      INTEGER PRIMARY KEY AUTOINCREMENT,
                    InternalCardholderId    varchar(100) not null,
                    AlrorixCardholderId   varchar(100) null,
                    LastModifiedTime    datetime not null
                )".Replace("INTEGER PRIMARY KEY AUTOINCREMENT", "BIGINT PRIMARY KEY IDENTITY(1,1)");
                
            // KEY is a reserved word in T-SQL, so the column name is wrapped in brackets by the
            // second Replace.
            case "AlrorixKeys":
                return @"create table AlrorixKeys
                (
                    ID                  INTEGER PRIMARY KEY AUTOINCREMENT,
                    key                 varchar(100) not null,
                    value               varchar(100) null,
                    lastModifiedTime    datetime not null                  
                )".Replace("INTEGER PRIMARY KEY AUTOINCREMENT", "INT PRIMARY KEY IDENTITY(1,1)")
                 .Replace("key                 varchar(100) not null", "[key]               varchar(100) not null");
                
            // The empty result tells InitPacsDatabase to skip the table. ApplySchemaMigrations
            // passes only "Reader", which has a case.
            default:
                return "";
        }
    }

    /// <summary>
    /// The rows are turned into a list before the using block disposes the connection. Callers
    /// therefore get fully read results rather than a sequence still tied to an open reader.
    /// </summary>
    public async Task<List<TResult>> QueryAsync<TResult>(string sql, object parameters)
    {
        using (var connection = await GetOpenConnectionAsync())
        {
            return (await connection.QueryAsync<TResult>(sql, parameters)).AsList();
        }
    }

    /// <summary>
    /// Same as the parameterized overload, for SQL that takes no parameters.
    /// </summary>
    public async Task<List<TResult>> QueryAsync<TResult>(string sql)
    {
        using (var connection = await GetOpenConnectionAsync())
        {
            return (await connection.QueryAsync<TResult>(sql)).AsList();
        }
    }

    /// <summary>
    /// Returns the number of rows the statement affected, as reported by Dapper.
    /// </summary>
    public async Task<int> ExecuteAsync(string sql, object? queryParams = null)
    {
        using (IDbConnection connection = await GetOpenConnectionAsync())
        {
            return await connection.ExecuteAsync(sql, queryParams);
        }
    }
    
    /// <summary>
    /// Dapper.Contrib maps the instance to a table through its type and key attributes. It returns
    /// the identity value generated for the inserted row.
    /// </summary>
    public async Task<int> InsertAsync<TInstance>(TInstance instance) where TInstance : class
    {
        using (IDbConnection connection = await GetOpenConnectionAsync())
        {
            return await connection.InsertAsync(instance);
        }
    }
    
    /// <summary>
    /// Dapper.Contrib matches the row by the instance's key property. It returns true when a row
    /// was deleted.
    /// </summary>
    public async Task<bool> DeleteAsync<TInstance>(TInstance instance) where TInstance : class
    {
        using (IDbConnection connection = await GetOpenConnectionAsync())
        {
            return await connection.DeleteAsync(instance);
        }
    }

    /// <summary>
    /// Every mapped property of the row matching the instance's key is overwritten. The result is
    /// true when a row was updated.
    /// </summary>
    public async Task<bool> UpdateAsync<TInstance>(TInstance instance) where TInstance : class
    {
        using (IDbConnection connection = await GetOpenConnectionAsync())
        {
            return await connection.UpdateAsync(instance);
        }
    }

    /// <summary>
    /// Works like QueryAsync, but parameters may be left out. Each call opens and closes its own
    /// connection.
    /// </summary>
    public async Task<List<TInstance>> GetAsync<TInstance>(string sql, object? parameters = null)
    {
        using (IDbConnection connection = await GetOpenConnectionAsync())
        {
            return (await connection.QueryAsync<TInstance>(sql, parameters)).AsList();
        }
    }
}
