/*
 * Declares the contracts the service resolves from its container: the PACS client, the cardholder
 * cacher and the data store. Program registers a SQLite or a SQL Server command as the store,
 * depending on the connection string.
 */
using Zenlerel.Alrorix.Common.Models.Database;

namespace Zenlerel.Alrorix.Common.Interfaces
{
    public interface IPacsClient
    {
        bool IsApiOnline { get; }
        bool IsAccessEventListenerOnline { get; }
        bool IsHardwareEventListenerOnline { get; }
        Task<List<AlrorixCardholder>> CacheCardholders(DateTime lastChanged);
        List<AlrorixReader> GetReaders();
    }

    public interface IPacsCacher
    {
        Task ProcessCaching();
    }
}

namespace Zenlerel.Alrorix.Common.Interfaces.Database
{
    /// <summary>What the callers of the store use; the data commands implement it.</summary>
    public interface IDataService
    {
        /// <summary>
        /// Program awaits this first at startup, before the PACS listeners and the workers run.
        /// </summary>
        Task InitPacsDatabase();
        Task<List<TInstance>> GetAsync<TInstance>(string sql, object? parameters = null);
        Task<int> ExecuteAsync(string sql, object queryParams = null);
        Task<int> InsertAsync<TInstance>(TInstance instance) where TInstance : class;
        Task<bool> UpdateAsync<TInstance>(TInstance instance) where TInstance : class;
    }

    /// <summary>
    /// Extends IDataService with raw queries and deletes, but Program registers the SQLite and SQL
    /// Server commands only as IDataService.
    /// </summary>
    public interface IDataCommand<T> : IDataService
    {
        Task<List<TResult>> QueryAsync<TResult>(string sql);
        Task<List<TResult>> QueryAsync<TResult>(string sql, object parameters);
        Task<bool> DeleteAsync<TInstance>(TInstance instance) where TInstance : class;
    }
}
