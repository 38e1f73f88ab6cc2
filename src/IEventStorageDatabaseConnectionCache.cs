namespace ArchestrAEvents.EventStorage.Contract
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using ArchestrAEvents.Contract;

    /// <summary>
    /// Settings and row mapping shared by every connection of the event store
    /// </summary>
    public interface IEventStorageDatabaseConnectionCache
    {
        /// <summary>
        /// Gets the SQL connection string to make connection to database.
        /// </summary>
        string ConnectionString { get; }

        /// <summary>
        /// Gets or sets the last time the stored row count was checked
        /// </summary>
        DateTime LastMonitoredTime { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use condition variable as tagnames for alarm store
        /// </summary>
        bool UseConditionVariableAsTagnames { get; set; }

        /// <summary>
        /// Gets the events DataSet with Alarm and Events tables.
        /// </summary>
        /// <param name="eventBatch">The set of events</param>
        /// <returns>The DataSet to be inserted in EventStore database</returns>
        DataSet GetEventDataSet(IEnumerable<ArchestrAEvent> eventBatch);
    }
}
