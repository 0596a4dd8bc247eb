/*
 * Keeps local Cardholder and reader tables in step with what the PACS client reports.
 * ProcessCaching prepares the database, then caches cardholders and then readers, logging and
 * rethrowing any failure. Cardholders are read from the table, wiped once if the
 * recacheCardholders key is "1", then fetched from the PACS client since the newest cached
 * LastModifiedTime; new ones are inserted and matches with a changed Alrorix ID are updated.
 * Readers are matched by DeviceUid: unknown ones are inserted as New, renamed ones go back to New,
 * unchanged ones are set to Existing, and table rows the PACS no longer lists become Deleted.
 */
using ZenlerelLib.PacsCmn.Exceptions;
using Zenlerel.Alrorix.Common.Configuration;
using Zenlerel.Alrorix.Common.Configuration.Abstractions;
using Zenlerel.Alrorix.Common.Interfaces;
using Zenlerel.Alrorix.Common.Interfaces.Database;
using Zenlerel.Alrorix.Common.Models;
using Zenlerel.Alrorix.Common.Models.Database;
using static Zenlerel.Alrorix.Common.Configuration.Constants.ConfigurationConstants;

namespace Zenlerel.Alrorix.Export.Pacs
{
    public class PacsCacher : IPacsCacher
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(PacsCacher));

        IPacsClient _pacsClient;
        readonly IDataService _dataService;
        IConfigHandler<RootConfig> _configHandler;
        RootConfig _config;
        /// <summary>
        /// In-memory copies of the table rows, reloaded at the start of CacheReaders and
        /// CacheCardholders; ProcessReader and MarkDeletedReaders read _readers, so they depend on
        /// CacheReaders having loaded it first.
        /// </summary>
        List<AlrorixReader> _readers = new();
        List<AlrorixCardholder> _cardholders = new();

        public PacsCacher(IPacsClient pacsClient, IDataService dataService, IConfigHandler<RootConfig> configHandler)
        {
            _configHandler = configHandler;
            _config = _configHandler.Get(false);
            _dataService = dataService;
            _pacsClient = pacsClient;
        }

        public async Task ProcessCaching()
        {
            try
            {
                Log.Debug("Starting cache update process.");
                // Awaited before either cache step issues its table queries.
                await _dataService.InitPacsDatabase();
                // Cardholders run before readers, and because every failure is rethrown, an error
                // while caching cardholders means readers are not cached in that run.
                await CacheCardholders();
                await CacheReaders();
                
            }
            catch (PacsInvalidLicenseException ex)
            {
                // The license and login failures get their own log messages; all three handlers
                // use a bare throw, so callers still see the original exception and stack trace.
                Log.Error("Invalid license detected.", ex);
                throw;
            }
            catch (PacsInvalidLoginException ex)
            {
                Log.Error("Login failed.", ex);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred during cache update.", ex);
                throw;
            }
        }
        
        
        public async Task CacheCardholders()
        {
            try
            {
                Log.Debug("Caching cardholders.");
                //first get cardholders from db
                _cardholders = (await _dataService.GetAsync<AlrorixCardholder>("select * from Cardholder")).ToList();
                
                //check if IdFieldName change is detected
                List<AlrorixKeys> checkVals =  await _dataService.GetAsync<AlrorixKeys>("Select * FROM AlrorixKeys WHERE [Key] = 'recacheCardholders'");
                // With no recacheCardholders row, recacheCheck is null and no wipe happens.
                AlrorixKeys recacheCheck = checkVals.FirstOrDefault();
                if (recacheCheck != null && recacheCheck.Value.Equals("1"))
                { 
                    //if so we need to clear the database cardholders
                    Log.Debug("Cardholder ID field name has changed, clearing existing cardholders from the database.");
                    //clear the existing cardholders
                    await _dataService.ExecuteAsync("DELETE FROM Cardholder");
                    //set the recacheCheck to 0
                    recacheCheck.Value = "0";
                    // The flag is written back as "0", so the wipe happens once for each time the
                    // key is set to "1".
                    await _dataService.UpdateAsync(recacheCheck);
                    //and clear the existing cardholders from memory
                    _cardholders.Clear();
                }
        
                DateTime lastModified;
        
                // After a wipe the list is empty, so this branch also runs and the whole set is
                // fetched again.
                if (_cardholders == null || !_cardholders.Any())
                {
                    // The 1970 UTC epoch is passed as the lower bound so the PACS client is asked
                    // for cardholders changed since then, which is a full fetch.
                    Log.Debug("No existing cardholders found in the database, caching all cardholders.");
                    // If no cardholders found, fetch all cardholders from PACS client
                    lastModified = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc); // Default to epoch time
                    _cardholders = [];
                }
                else
                {
                    // Uses the newest cached timestamp: rows stamped 10:00 and 12:30 give 12:30.
                    // Those stamps come from DateTime.UtcNow at local insert or update, not from
                    // the PACS.
                    lastModified = _cardholders.OrderByDescending(c => c.LastModifiedTime).FirstOrDefault()!.LastModifiedTime;
                    Log.Debug($"Found {_cardholders.Count} existing cardholders in the database, only caching cardholders modified since [{lastModified}].");
                }
        
                // Fetch cardholders from PACS using the last modified time
                var cardholders = await _pacsClient.CacheCardholders(lastModified);
        
                // A null or empty result returns without any database writes.
                if (cardholders == null || !cardholders.Any())
                {
                    Log.Debug("No cardholders retrieved. Skipping processing.");
                    return;
                }
                else
                {
                    Log.Debug($"Processing {cardholders.Count} cardholders.");
                }
                
                // Cardholders inserted in this loop are not added to _cardholders, so two entries
                // with the same InternalCardholderId in one batch are each inserted.
                foreach (var cardholder in cardholders)
                {
                    // Matching is by InternalCardholderId; only a changed Alrorix ID counts as
                    // an update, and other field changes are ignored.
                    AlrorixCardholder? existing = _cardholders.FirstOrDefault(c => c.InternalCardholderId == cardholder.InternalCardholderId);
                    if (existing != null)
                    {
                        // Update existing cardholder if the Alrorix ID is different
                        if (existing.AlrorixCardholderId != cardholder.AlrorixCardholderId)
                        {
                            Log.Debug($"Updating cardholder [{cardholder.InternalCardholderId}] with new Alrorix ID.");
                            existing.AlrorixCardholderId = cardholder.AlrorixCardholderId;
                            // Stamping now moves the incremental bound forward for the next run.
                            existing.LastModifiedTime = DateTime.UtcNow; // Ensure the modified time is updated
                            await _dataService.UpdateAsync(existing);
                        }
                        else
                        {
                            Log.Debug($"Cardholder [{cardholder.InternalCardholderId}] already cached, no update needed.");
                        }
                    }
                    else
                    {
                        // Insert new cardholder
                        cardholder.LastModifiedTime = DateTime.UtcNow; // Set the modified time
                        // New rows are stamped with the current UTC time before insertion.
                        Log.Debug($"New cardholder detected: [{cardholder.InternalCardholderId}] - Adding to database.");
                        await _dataService.InsertAsync(cardholder);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, so ProcessCaching reports a cardholder failure
                // to its caller.
                Log.Error("Error occurred while caching cardholders.", ex);
                throw;
            }
        }
        
        /// <summary>
        /// As with CacheCardholders, exceptions here propagate to ProcessCaching, which logs and
        /// rethrows them.
        /// </summary>
        public async Task CacheReaders()
        {
            Log.Debug("Retrieving PACS readers.");
            //first get readers from db
            _readers = (await _dataService.GetAsync<AlrorixReader>("select * from reader")).ToList();
            // The reader list is fetched synchronously, in full, on every run.
            var pacsReaders = _pacsClient.GetReaders();
            // Returning on an empty list also skips MarkDeletedReaders, so an empty PACS response
            // never marks every cached reader as Deleted.
            if (pacsReaders == null || !pacsReaders.Any())
            {
                Log.Debug("No PACS readers retrieved. Skipping processing.");
                return;
            }
            else
            {
                Log.Debug($"Processing {pacsReaders.Count} PACS readers.");
            }

            // One timestamp is shared by all readers processed in this run.
            DateTime lastImportTime = DateTime.UtcNow; // Track when this import occurred

            foreach (var reader in pacsReaders)
            {
                await ProcessReader(reader, lastImportTime);
            }

            // Runs after all readers are processed, against _readers as loaded at the start;
            // readers inserted in this run are not in that list and so cannot be marked Deleted.
            await MarkDeletedReaders(pacsReaders);
        }

        private async Task ProcessReader(AlrorixReader reader, DateTime lastImportTime)
        {
            // Readers are matched only on DeviceUid; a change of description is what counts as a
            // rename.
            var existing = _readers.FirstOrDefault(r => r.DeviceUid == reader.DeviceUid);
            if (existing != null)
            {
                // LastImportTime is set in memory here but is saved only when an UpdateAsync
                // follows, so it is not written in the already-Existing branch.
                existing.LastImportTime = lastImportTime; // Update the import timestamp
                if (existing.Description == reader.Description)
                {
                    // Status is stored as the enum name string; a matching reader in New or
                    // Deleted state, for example a Deleted one that reappears with the same name,
                    // is set to Existing and saved.
                    if (existing.Status == ReaderStatus.Existing.ToString())
                    {
                        Log.Debug($"Reader [{reader.DeviceUid}] already cached, no update needed.");
                    }
                    else
                    {
                        Log.Debug($"Reader [{reader.DeviceUid}] status updated to Existing.");
                        existing.Status = ReaderStatus.Existing.ToString();
                        await _dataService.UpdateAsync(existing);
                    }
                }
                else
                {
                    // A renamed reader goes back to New, and its SentTime is cleared in the same
                    // update.
                    Log.Debug($"Reader [{reader.DeviceUid}] detected with a new name, updating status.");
                    existing.Description = reader.Description;
                    existing.Status = ReaderStatus.New.ToString();
                    existing.SentTime = null; // Reset sent time
                    await _dataService.UpdateAsync(existing);
                }
            }
            else
            {
                // Readers not yet in the table get this run's timestamp and New status before
                // insertion.
                reader.LastImportTime = lastImportTime; // Set import timestamp
                reader.Status = ReaderStatus.New.ToString();
                Log.Debug($"New reader detected: [{reader.DeviceUid}] - Adding to database.");
                await _dataService.InsertAsync(reader);
            }
        }

        private async Task MarkDeletedReaders(IEnumerable<AlrorixReader> pacsReaders)
        {

            // Each cached reader is compared with the whole PACS list, keeping those whose
            // DeviceUid appears nowhere in it.
            var readersToDelete = _readers
                .Where(r => pacsReaders.All(p => p.DeviceUid != r.DeviceUid))
                .ToList();

            if (!readersToDelete.Any()) 
                return; // No action needed

            foreach (var reader in readersToDelete)
            {
                // Readers already Deleted are skipped, so they are not saved again and their
                // SentTime is not cleared again.
                if (reader.Status == ReaderStatus.Deleted.ToString())
                {
                    Log.Debug($"Reader [{reader.DeviceUid}] already marked as deleted, no update needed.");
                    continue;
                }
                Log.Debug($"Marking reader [{reader.DeviceUid}] as deleted.");
                reader.Status = ReaderStatus.Deleted.ToString();
                reader.SentTime = null; // Reset sent time so the deletion is sent
                
                await _dataService.UpdateAsync(reader);
            }
        }
    }
}
