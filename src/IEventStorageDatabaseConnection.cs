namespace ArchestrAEvents.EventStorage.Contract
{
    using System.Collections.Generic;
    using ArchestrAEvents.Contract;

    /// <summary>
    /// A connection of the event store, called by the host service
    /// </summary>
    public interface IEventStorageDatabaseConnection
    {
        bool Initialize(IEventStorageDatabaseConnectionCache sharedCache, out string error);

        bool Connect(out string error);

        bool Disconnect(out string error);

        bool StoreEventBatch(IEnumerable<ArchestrAEvent> eventBatch, out string error);
    }
}
