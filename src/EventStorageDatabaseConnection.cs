namespace ArchestrAEvents.EventStorage.Contract
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using ArchestrAAlarmsAndEvents.Logger;
    using ArchestrAEvents.Contract;
    using ArchestrAEvents.EventStorage.Contract.Properties;
    using Microsoft.Win32;

    /// <summary>
    /// EventStorageDatabaseConnection is reposible for storing events and alarms to SQL database
    /// </summary>
    public class EventStorageDatabaseConnection : IEventStorageDatabaseConnection, IDisposable
    {
        private SqlConnection connection;
        private IEventStorageDatabaseConnectionCache eventStorageDatabaseConnectionCache;
        private bool isEventTraceEnabled;
        private ArchestrALogger logger;

        ////Performance Tuning Parameters
        private DateTime startTime;

        private int archPurgeRecordsLimit;

        #region PublicMembers

        /// <summary>
        /// Gets database connection string
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return this.eventStorageDatabaseConnectionCache.ConnectionString;
            }
        }

        public DateTime LastMonitoredTime
        {
            get
            {
                return eventStorageDatabaseConnectionCache.LastMonitoredTime;
            }

            set
            {
                eventStorageDatabaseConnectionCache.LastMonitoredTime = value;
            }
        }

        public bool UseConditionVariableAsTagnames
        {
            get
            {
                return eventStorageDatabaseConnectionCache.UseConditionVariableAsTagnames;
            }

            set// This will be set to true/false based on the registry key
            {
                eventStorageDatabaseConnectionCache.UseConditionVariableAsTagnames = value;
            }
        }

        /// <summary>
        /// Establishes connection with the database
        /// </summary>
        /// <param name="error">If an error is occurs during connection, error returned in this parameter</param>
        /// <returns>Returns true if successfully connected to database, otherwise returns false</returns>
        [SuppressMessage("Microsoft.Design", "CA1031", Justification = "This method will not throw any new exception", Scope = "Just for this method")]
        public bool Connect(out string error)
        {
            // Any earlier connection is closed and disposed first, so repeated calls do not leak
            // connections. The error from that disconnect is discarded.
            this.Disconnect(out error);
            error = null;
            try
            {
                // The connection string comes from the shared cache on every connect, so changes
                // made to the cache take effect on the next Connect.
                this.connection = new SqlConnection(this.eventStorageDatabaseConnectionCache.ConnectionString);
                this.connection.Open();
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Disconnects with the database
        /// </summary>
        /// <param name="error">If an error is occurs during disconnection, error returned in this parameter</param>
        /// <returns>Returns true if successfully disconnected from database, otherwise returns false</returns>
        [SuppressMessage("Microsoft.Design", "CA1031", Justification = "This method will not throw any new exception", Scope = "Just for this method")]
        public bool Disconnect(out string error)
        {
            try
            {
                error = null;
                if (this.connection != null)
                {
                    if (this.connection.State == ConnectionState.Open)
                    {
                        this.connection.Close();
                    }

                    // Dispose also runs when the connection is not open, and setting the field to
                    // null lets Connect and Disconnect be called again.
                    this.connection.Dispose();
                    this.connection = null;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Disposes the object
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Initializes EventStorageDatabaseConnection Object
        /// </summary>
        /// <param name="sharedCache">shared cache that holds the SQL-DB settings</param>
        /// <param name="error">returns error string that ocurred during initialization</param>
        /// <returns>true if EventStorageDatabaseConnection object is initialized successfully otherwise false</returns>
        [SuppressMessage("Microsoft.Design", "CA1031", Justification = "This method will not throw any new exception", Scope = "Just for this method")]
        public bool Initialize(IEventStorageDatabaseConnectionCache sharedCache, out string error)
        {
            error = null;
            try
            {
                // The cache must be set before any other member is used. Most members read through
                // it without checking for null.
                this.eventStorageDatabaseConnectionCache = sharedCache ?? throw new ArgumentNullException("sharedCache", Resources.CacheArgumentNull);
                this.logger = ArchestrALogger.GetInstance(Resources.LoggerIdentity);

                using (var registryKey = Registry.LocalMachine.OpenSubKey(
                                      "SOFTWARE\\ArchestrA\\Historian\\Programs\\aahEventStorage",
                                      false))
                {
                    // If the value is missing, tracing is off. If the key itself is missing,
                    // registryKey is null, and Initialize returns false with the error message.
                    var value = registryKey.GetValue("TraceEvents", false);
                    this.isEventTraceEnabled = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                }

                // This reads the same registry key again. It sets the purge limit and the tag-name
                // option in the shared cache.
                GetRegistryOrDefaultValues();
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Stores events to database
        /// </summary>
        /// <param name="eventBatch">list of events to be stored</param>
        /// <param name="error">returns error string that ocurred during execution</param>
        /// <returns>true if storing of events succssful otherwise false</returns>
        [SuppressMessage("Microsoft.Design", "CA1031", Justification = "This method will not throw any new exception", Scope = "Just for this method")]
        public bool StoreEventBatch(IEnumerable<ArchestrAEvent> eventBatch, out string error)
        {
            error = null;
            if (eventBatch == null)
            {
                // A null batch counts as success with nothing stored.
                return true;
            }

            if (this.eventStorageDatabaseConnectionCache == null)
            {
                error = Resources.EventCacheStoreNotAvailble;
                return false;
            }

            try
            {
                // The first attempt uses the whole batch as the chunk size, so it is a single
                // insert unless a timeout makes the size halve.
                this.InsertInBatches(eventBatch, eventBatch.Count());
                // startTime is set inside InsertInBatches, and every retry resets it. The elapsed
                // time therefore covers only the last attempt.
                var totalTimeSpan = DateTime.Now - this.startTime;

                // Argument {4} is the alarm count and is placed last in the list. Events are the
                // entries where IsAlarm is false or missing; null entries, which GetEventDataSet
                // drops, count as neither.
                this.logger.Trace("{0} Events and {4} Alarms saved to database. elsapsed time({1:00}:{2:00}:{3:000})", eventBatch.Count(e => e != null && !e.GetPropertyValue<bool>("IsAlarm", false)), totalTimeSpan.Minutes, totalTimeSpan.Seconds, totalTimeSpan.Milliseconds, eventBatch.Count(e => e != null && e.GetPropertyValue<bool>("IsAlarm", false)));

                if (this.isEventTraceEnabled)
                {
                    // The batch is copied to an array first, because the file write runs on a
                    // background task after this method returns.
                    WriteToFile(eventBatch.ToArray(), this.logger);
                }

                ////Check & log warning if data need to be purged or archieved
                MonitorAlarmMasterRecords();

                return true;
            }
            catch (Exception ex)
            {
                this.logger.Trace(string.Format(CultureInfo.CurrentCulture, "Error:{0}\nTrace:{1}", ex.Message, ex.StackTrace));
                error = ex.Message;
                return false;
            }
        }

        #endregion PublicMembers

        #region PrivateMethods

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Task will be run asynchronously", Scope = "Just for this method")]
        [SuppressMessage("Microsoft.Design", "CA1031", Justification = "This method will not throw any new exception", Scope = "Just for this method")]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                string error;
                // Only the SQL connection is released. Log-writing tasks that are still running
                // are not waited for.
                this.Disconnect(out error);
            }
        }

        private static void WriteToFile(IEnumerable<ArchestrAEvent> eventBatch, ArchestrALogger logger)
        {
            try
            {
                // The log file is written on a background task that is not awaited. Errors from
                // the file write are not caught by the catch below, which covers only creating and
                // starting the task. Writes from batches that follow each other can overlap.
                Task task = new Task(() =>
                {
                    string logDirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ArchestrA\\Historian\\EventStorage\\Logs");
                    if (!Directory.Exists(logDirPath))
                    {
                        Directory.CreateDirectory(logDirPath);
                    }

                    string logFilePath = Path.Combine(logDirPath, "aahSQLEventStore.log");
                    if (!File.Exists(logFilePath))
                    {
                        File.WriteAllLines(logFilePath, eventBatch.Select(e => e.ToLogString()), new UTF8Encoding());
                    }
                    else
                    {
                        File.AppendAllLines(logFilePath, eventBatch.Select(e => e.ToLogString()), new UTF8Encoding());
                    }
                });
                task.Start();
            }
            catch (Exception ex)
            {
                logger.Warning("{0}\n{1}", ex.Message, ex.StackTrace);
            }
        }

        private void MonitorAlarmMasterRecords()
        {
            // LastMonitoredTime is kept in the shared cache, so it is shared by every connection
            // that uses the same cache. It is updated before the count is checked, so a failed
            // count waits another hour. The batch is already committed, so a failed count is only
            // logged and does not fail it.
            if (DateTime.Now >= LastMonitoredTime.AddHours(1d))
            {
                this.LastMonitoredTime = DateTime.Now;
                try
                {
                    if (this.IsMaximumCountReached())
                    {
                        this.logger.Warning("Consider purging or archiving old stored Alarms & Events data to maintain storage & retrieval performance");
                    }
                }
                catch (Exception ex)
                {
                    this.logger.Warning("{0}\n{1}", ex.Message, ex.StackTrace);
                }
            }
        }

        private void GetRegistryOrDefaultValues()
        {
            using (var registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ArchestrA\\Historian\\Programs\\aahEventStorage", false))
            {
                // If the value is missing, 4,000,000 is used. A value that is present but empty also
                // falls back to that default. A value that is not numeric throws, and Initialize then
                // fails.
                var registryValue = registryKey.GetValue("ArchivePurgeRecordsLimit", 4000000);

                if (string.IsNullOrEmpty(Convert.ToString(registryValue, CultureInfo.InvariantCulture)))
                {
                    registryValue = 4000000;
                }

                this.archPurgeRecordsLimit = Convert.ToInt32(registryValue, CultureInfo.InvariantCulture);

                var registryValueForUseConditionVariableAsTagnames = registryKey.GetValue("UseConditionVariableAsTagnames", false);
                this.UseConditionVariableAsTagnames = Convert.ToBoolean(registryValueForUseConditionVariableAsTagnames, CultureInfo.InvariantCulture);
            }
        }

        private bool IsMaximumCountReached()
        {
            long totalCount = this.GetRowCount(string.Format(CultureInfo.InvariantCulture, Resources.AlarmMasterTable, this.connection.Database));
            totalCount += this.GetRowCount(string.Format(CultureInfo.InvariantCulture, Resources.EventsTable, this.connection.Database));

            this.logger.Trace("Total Events And Alarms Count {0}", totalCount);
            // The limit compares the sum of the alarm master rows and the event rows, not each
            // table on its own.
            if (totalCount > this.archPurgeRecordsLimit)
            {
                return true;
            }

            return false;
        }

        private long GetRowCount(string tableName)
        {
            long count = 0;

            using (SqlCommand sqlCommand = new SqlCommand(Resources.GetRowCount, this.connection))
            {
                sqlCommand.CommandType = CommandType.Text;
                SqlParameter parameter = new SqlParameter()
                {
                    ParameterName = Resources.ParameterTableName,
                    SqlDbType = SqlDbType.NVarChar,
                    Value = tableName
                };
                sqlCommand.Parameters.Add(parameter);
                // A NULL or DBNull result converts to 0, so the limit check then treats that table
                // as empty.
                count = Convert.ToInt64(sqlCommand.ExecuteScalar(), CultureInfo.InvariantCulture);
            }

            return count;
        }

        /// <summary>
        /// This method executes stored procedure to store events in batch to database
        /// </summary>
        /// <param name="batch">list of events and alarms to be stored to database</param>
        /// <param name="sqlTransaction">SqlTransaction object</param>
        private void InsertAlarmEventBatch(IEnumerable<ArchestrAEvent> batch, SqlTransaction sqlTransaction)
        {
            DataSet dataSet = null;
            try
            {
                // An empty chunk causes no round trip to the database.
                if (batch == null || batch.Count() <= 0)
                {
                    return;
                }

                // The cache splits the batch into the "Alarms" and "Events" tables. These are
                // passed as table-valued parameters and must match the user-defined table types
                // that the procedure expects.
                dataSet = this.eventStorageDatabaseConnectionCache.GetEventDataSet(batch);

                using (SqlCommand sqlCommand = new SqlCommand(Resources.InsertAlarmsAndEventsProcedure, this.connection, sqlTransaction))
                {
                    //// Set the command object so it knows to execute a stored procedure
                    sqlCommand.CommandType = CommandType.StoredProcedure;

                    //// Add SqlParameter to sqlCommand, which will be passed to the stored procedure
                    SqlParameter parameter = new SqlParameter()
                    {
                        ParameterName = "@Alarms",
                        SqlDbType = SqlDbType.Structured,
                        Value = dataSet.Tables[EventStorageDatabaseConnectionCache.AlarmsTableName],
                    };
                    sqlCommand.Parameters.Add(parameter);

                    parameter = new SqlParameter()
                    {
                        ParameterName = "@Events",
                        SqlDbType = SqlDbType.Structured,
                        Value = dataSet.Tables[EventStorageDatabaseConnectionCache.EventsTableName],
                    };
                    sqlCommand.Parameters.Add(parameter);

                    sqlCommand.ExecuteNonQuery();
                }
            }
            catch (SqlException sqlEx)
            {
                this.LogSQLException(sqlEx, dataSet);
                throw;
            }
            catch
            {
                throw;
            }
        }

        private void LogSQLException(SqlException sqlEx, DataSet ds)
        {
            // Only error 8043 is examined here, and only when a DataSet was built. Every other
            // error is rethrown by the caller without extra logging.
            if (sqlEx.Number != 8043 || ds == null)
            {
                return;
            }

            try
            {
                // The message names the failing row with a 1-based number, in the form "row N,".
                // The number is taken out by removing the leading "row " (4 characters) and the
                // trailing comma, so "row 12," becomes 12.
                var rowRegEx = new Regex("row [0-9]*,", RegexOptions.IgnoreCase);
                var rowMatch = rowRegEx.Match(sqlEx.Message);
                // Only failures in the @Events parameter are mapped back to a row. Failures in
                // Alarms rows are not logged here.
                bool isEventRow = Regex.IsMatch(sqlEx.Message, "@Events", RegexOptions.IgnoreCase);
                if (!rowMatch.Success || !isEventRow)
                {
                    return;
                }

                var rowVal = Convert.ToInt32(rowMatch.Value.Substring(4, rowMatch.Value.Length - 5));
                var eventTable = ds.Tables[EventStorageDatabaseConnectionCache.EventsTableName];
                if (eventTable == null)
                {
                    return;
                }

                // ElementAt(rowVal - 1) turns the 1-based row number into a 0-based index into the
                // Events table.
                var eventRow = eventTable.AsEnumerable().ElementAt(rowVal - 1);
                this.logger.Trace("Error while storing events - EventTime={0} TagName={1} EventValue={2}",
                                  eventRow.Field<DateTime>(eventTable.Columns[Resources.EventTimeColumn]).ToString(),
                                  eventRow.Field<string>(eventTable.Columns[Resources.TagNameColumn]),
                                  eventRow.Field<double?>(eventTable.Columns[Resources.EventValueColumn]));
            }
            catch
            {
                // Logging the details must never hide the original SqlException, which the caller
                // rethrows after this.
                this.logger.Trace("LogSQLException: Error logging exception");
            }
        }

        /// <summary>
        /// This method executes stored procedure to store events in batch to database
        /// Retries by reducin batch size by half incase of timeout
        /// </summary>
        /// <param name="eventBatch">list of events and alarms to be stored to database</param>
        /// <param name="batchSize">input batch size</param>
        private void InsertInBatches(IEnumerable<ArchestrAEvent> eventBatch, int batchSize)
        {
            ////performance tuning parameters
            this.startTime = DateTime.Now;
            var eventBatchCount = eventBatch.Count();
            bool retry = false;

            while (true)
            {
                try
                {
                    this.StoreEvents(eventBatch, batchSize, eventBatchCount);
                }
                catch (SqlException ex)
                {
                    // Number -2 is the SqlClient timeout. The loop is left with retry set, and the
                    // smaller batch size is tried after the loop. At a size of 50 or less the
                    // timeout is passed to the caller like any other SQL error.
                    if (ex.Number == -2 && batchSize > 50)//TimeOut value
                    {
                        retry = true;
                    }
                    else if (ex.Number == 1205) // deadlock
                    {
                        // On a deadlock the attempt is repeated at the same batch size, with no
                        // limit on the number of tries. The transaction was already rolled back in
                        // StoreEvents, so repeating the attempt does not insert duplicates.
                        Thread.Sleep(200);
                        continue; // do not break, will retry execution after sleep period
                    }
                    else
                    {
                        // Any other SQL error is logged with its number and then passed to the
                        // caller. There is no retry.
                        this.logger.Warning("Error while storing events to database {0} -{1}", ex.Number, ex.Message);
                        throw;
                    }
                }
                catch
                {
                    throw;
                }

                break;
            }

            // Only a timeout leads here. The batch size halves on each retry, so 4000 becomes
            // 2000, then 1000, and so on, down to 50 or less.
            if (retry)
            {
                this.logger.Trace("Retrying {0} events with batch size {1} ", eventBatchCount, batchSize / 2);
                // The whole input is sent again, not just the part that timed out. This is
                // possible because StoreEvents rolls back every chunk of the failed attempt, so
                // nothing is written twice.
                this.InsertInBatches(eventBatch, batchSize / 2);
            }
        }

        /// <summary>
        /// This method executes stored procedure to store events in batch to database
        /// </summary>
        /// <param name="eventBatch">list of events and alarms to be stored to database</param>
        /// <param name="batchSize">input batch size</param>
        /// <param name="eventBatchCount">actual batch size</param>
        private void StoreEvents(IEnumerable<ArchestrAEvent> eventBatch, int batchSize, int eventBatchCount)
        {
            try
            {
                // The connection may have closed after Connect, so it is reopened here. It is
                // still expected to have been created by Connect.
                if (this.connection.State == ConnectionState.Closed)
                {
                    this.connection.Open();
                }

                // All chunks go through one transaction. The whole eventBatch is either stored
                // completely or not at all, and this is what makes retrying the entire batch
                // valid.
                using (SqlTransaction sqlTransaction = this.connection.BeginTransaction())
                {
                    try
                    {
                        // When the batch fits in one chunk, it is sent as it is with no Skip/Take.
                        if (eventBatchCount <= batchSize)
                        {
                            this.InsertAlarmEventBatch(eventBatch, sqlTransaction);
                        }
                        else
                        {
                            int iterator = 0;
                            int sendingChunkSize = 0;

                            while (iterator < eventBatchCount)
                            {
                                // The last chunk takes whatever is left. For example, 250 events
                                // with a batch size of 100 are sent as 100, 100 and 50.
                                sendingChunkSize = (eventBatchCount - iterator) > batchSize ? batchSize : eventBatchCount - iterator;
                                // Skip/Take enumerates eventBatch again for every chunk, so the
                                // source has to give the same order each time it is enumerated.
                                IEnumerable<ArchestrAEvent> items = eventBatch.Skip(iterator).Take(sendingChunkSize);
                                this.InsertAlarmEventBatch(items, sqlTransaction);
                                iterator = iterator + sendingChunkSize;
                            }
                        }

                        sqlTransaction.Commit();
                    }
                    catch
                    {
                        // If any chunk or the commit fails, everything is undone before the
                        // exception is rethrown to InsertInBatches.
                        sqlTransaction.Rollback();
                        throw;
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        #endregion PrivateMethods
    }
}
