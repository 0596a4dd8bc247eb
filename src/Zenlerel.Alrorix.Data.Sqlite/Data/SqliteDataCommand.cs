/*
 * Gives typed access to a SQLite database file that sits beside the executing assembly, through
 * Dapper queries and Dapper.Contrib insert, update and delete calls. One connection is created per
 * instance, and opening it is started in the background by the constructor. Each public operation
 * first awaits EnsureConnectionOpenAsync, which opens the connection under a one-slot lock, then
 * hands the SQL or entity to Dapper on that shared connection. InitPacsDatabase builds the schema
 * only when the file holds no tables, and Dispose closes the connection.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using Zenlerel.Alrorix.Common.Interfaces.Database;
using Zenlerel.Alrorix.Common.Models;
using Zenlerel.Alrorix.Common.Models.Database;
using log4net;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Zenlerel.Alrorix.Data.Sqlite.Data
{
    /// <summary>
    /// Holds one connection for its whole lifetime, so callers should keep an instance rather than
    /// build one per call, and dispose it when done.
    /// </summary>
    public class SqliteDataCommand<T> : IDataCommand<T>, IDisposable
    {
        /// <summary>
        /// The logger is shared by every instance and named after the type that declares this
        /// initializer.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The only connection used by every operation here; the class owns it and releases it in
        /// Dispose.
        /// </summary>
        private SqliteConnection dbConnection;
        /// <summary>
        /// With an initial and maximum count of 1, this acts as an awaitable mutex around the open
        /// check only; it is released before any query runs, so it does not serialise the Dapper
        /// calls themselves.
        /// </summary>
        private readonly SemaphoreSlim openLock = new SemaphoreSlim(1, 1);

        public SqliteDataCommand()
        {
            // Location is the path of the loaded assembly file, and GetDirectoryName strips the
            // file name to leave its folder.
            var assyFolder = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The database file sits beside the executing assembly, so its location follows
            // wherever the library is deployed.
            var connectionString = "Data Source=" + System.IO.Path.Combine(assyFolder, DatabaseNames.Main);
            log.Debug($"Creating connection to SQLite database [{connectionString}]");
            this.dbConnection = new SqliteConnection(connectionString);

            // The open is started on a thread-pool task and not awaited, so the constructor
            // returns while the connection may still be closed; it goes through the same lock as
            // every call, and nothing observes an exception thrown by this open.
            Task.Run(async () => {
                await this.EnsureConnectionOpenAsync();
            });

            if (this.dbConnection == null)
            {
                throw new InvalidOperationException("Failed to initialize SQLite connection.");
            }
        }

        /// <summary>
        /// Creates the schema only when sqlite_master lists no tables at all; if any table exists,
        /// nothing is created or changed. GetTablesInfo goes through QueryAsync, which opens the
        /// connection, and the create statements below rely on that open because they call Dapper
        /// directly.
        /// </summary>
        public async Task InitPacsDatabase()
        {
            try
            {
                var tables = await GetTablesInfo();
                // A null or empty list both mean a new database file; one existing table of any
                // name is enough to skip everything below.
                if (tables == null || tables.Count == 0)
                {
                    log.Debug("No Database found, creating tables");
                    log.Debug("Creating config table");
                    // The statements run one at a time with no transaction and without IF NOT
                    // EXISTS. If one fails, the tables created before it remain, and a later call
                    // sees tables and creates none of the rest.
                    var createTableSql = @"create table AlrorixConfig
                (
                    ID                  INTEGER PRIMARY KEY AUTOINCREMENT,
                    type                varchar(100) not null,
                    config              text null,
                    lastModifiedTime    datetime not null                  
                )";
                    await dbConnection.ExecuteAsync(createTableSql);

                    log.Debug("Creating access event table");
                    createTableSql = @"create table AccessEvent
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
                )";
                    await dbConnection.ExecuteAsync(createTableSql);

                    log.Debug("Creating hardware event table");
                    createTableSql = @"create table HardwareEvent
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
                )";
                    await dbConnection.ExecuteAsync(createTableSql);

                    log.Debug("Creating reader event table");
                    createTableSql = @"create table Reader
                (
                    ID              INTEGER PRIMARY KEY AUTOINCREMENT,
                    deviceUid       varchar(100) not null,
                    readerId        varchar(100) not null,
                    panelId         varchar(100) null,
                    description     varchar(100) not null,
                    status          varchar(100) not null,
                    lastImportTime  datetime not null,
                    sentTime    datetime null
                )";
                    await dbConnection.ExecuteAsync(createTableSql);

                    log.Debug("Creating cardholder table");
                    createTableSql = @"create table Cardholder
                (
                    ID                      INTEGER PRIMARY KEY AUTOINCREMENT,
                    InternalCardholderId    varchar(100) not null,
                    AlrorixCardholderId   varchar(100) null,
                    LastModifiedTime    datetime not null
                )";
                    await dbConnection.ExecuteAsync(createTableSql);

                    log.Debug("Creating Index on cardholder table");
                    // With this index, inserting a second Cardholder row with the same
                    // InternalCardholderId fails with a constraint error instead of adding a
                    // duplicate.
                    createTableSql = @"CREATE UNIQUE INDEX IF NOT EXISTS idx_cardholder_internal_id ON Cardholder (InternalCardholderId);";

                    await dbConnection.ExecuteAsync(createTableSql);

                    log.Debug("Creating alrorix keys table");
                    createTableSql = @"create table AlrorixKeys
                (
                    ID                  INTEGER PRIMARY KEY AUTOINCREMENT,
                    key                 varchar(100) not null,
                    value               varchar(100) null,
                    lastModifiedTime    datetime not null                  
                )";
                    await dbConnection.ExecuteAsync(createTableSql);

                    
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether reading the table list or running a create statement, is
                // rethrown under one message with the original kept as InnerException.
                throw new Exception("Failed to initialize PACS database", ex);
            }
        }

        /// <summary>
        /// Dapper maps result columns to TResult members by name. ToList reads every row before
        /// returning, so the caller gets a complete list, which is empty when nothing matches.
        /// </summary>
        public async Task<List<TResult>> QueryAsync<TResult>(string sql)
        {

            await EnsureConnectionOpenAsync();

            IEnumerable<TResult> rowset = await dbConnection.QueryAsync<TResult>(sql);

            return rowset.ToList();
        }

        public async Task<List<TResult>> QueryAsync<TResult>(string sql, object parameters)
        {

            await EnsureConnectionOpenAsync();

            IEnumerable<TResult> rowset = await dbConnection.QueryAsync<TResult>(sql, parameters);

            return rowset.ToList();
        }

        /// <summary>
        /// Dapper.Contrib finds the table and key from TInstance by its attributes and naming
        /// conventions, and returns the key of the new row as an int.
        /// </summary>
        public async Task<int> InsertAsync<TInstance>(TInstance instance) where TInstance : class
        {
            log.Debug($"Inserting [{instance}]");
            try
            {
                await EnsureConnectionOpenAsync();
                return await dbConnection.InsertAsync(instance);
            }
            catch (Exception ex)
            {
                // The error is logged and then rethrown unchanged, so callers still receive the
                // original exception and stack.
                log.Error($"Exception caught inserting record ", ex);
                throw;
            }
        }

        /// <summary>
        /// Deletes by the instance's key property; the result is true only when at least one row
        /// was removed, so a key with no matching row gives false rather than an error.
        /// </summary>
        public async Task<bool> DeleteAsync<TInstance>(TInstance instance) where TInstance : class
        {
            log.Debug($"Deleting [{instance}]");
            try
            {
                await EnsureConnectionOpenAsync();
                return await dbConnection.DeleteAsync(instance);
            }
            catch (Exception ex)
            {
                log.Error($"Exception caught deleting record from cache", ex);
                throw;
            }
        }

        /// <summary>
        /// Updates the row matched by the instance's key; false means no row had that key.
        /// </summary>
        public async Task<bool> UpdateAsync<TInstance>(TInstance instance) where TInstance : class
        {
            log.Debug($"Inserting [{instance}]");
            try
            {
                await EnsureConnectionOpenAsync();
                return await dbConnection.UpdateAsync(instance);
            }
            catch (Exception ex)
            {
                log.Error($"Exception caught inserting record ", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the number of rows the statement changed; a null queryParams runs the SQL with
        /// no bound values.
        /// </summary>
        public async Task<int> ExecuteAsync(string sql, object queryParams = null)
        {
            await EnsureConnectionOpenAsync();

            return await dbConnection.ExecuteAsync(sql, queryParams);
        }

        private async Task EnsureConnectionOpenAsync()
        {
            // Every public operation goes through this check, so a call that arrives before the
            // background open from the constructor has finished, or after the connection has
            // closed, opens it here; the lock lets only one caller open at a time. A null
            // connection is passed over, and the following Dapper call then runs against it as it
            // stands.
            await openLock.WaitAsync();
            try
            {
                // Any state other than Open leads to an open, including a connection that closed
                // after an earlier successful open.
                if (dbConnection is not null && dbConnection.State != ConnectionState.Open)
                {
                    await dbConnection.OpenAsync();
                }
            }
            finally
            {
                // The release sits in finally, so a failed OpenAsync cannot leave the lock held
                // and block every later caller.
                openLock.Release();
            }
        }

        /// <summary>
        /// Closes the connection and releases the database file.
        /// </summary>
        public void Dispose()
        {
            // The null-conditional call makes Dispose do nothing when the connection is null.
            dbConnection?.Dispose();
        }

        private async Task<List<SqliteTableInfo>> GetTablesInfo()
        {
            // Lists table names in alphabetical order; aliasing the column as Name lets Dapper
            // fill SqliteTableInfo.Name. Going through QueryAsync also opens the connection.
            return await this.QueryAsync<SqliteTableInfo>("SELECT name as Name FROM sqlite_master WHERE type = 'table' ORDER BY 1");
        }

        public async Task<List<TInstance>> GetAsync<TInstance>(string sql, object? parameters = null)
        {
            // Forwards to the parameterised QueryAsync, so it opens the connection first and
            // returns a fully read list.
            return await this.QueryAsync<TInstance>(sql, parameters);
        }
    }
}
