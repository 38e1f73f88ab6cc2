// Does the host service's part: Example.exe CONNECTION-STRING EVENTS-FILE. Each line of the file is
// one event, its properties given as Name=Value pairs split by ';'.
namespace Example
{
    using System;
    using System.IO;
    using System.Linq;
    using ArchestrAEvents.Contract;
    using ArchestrAEvents.EventStorage.Contract;
    using ArchestrAServices.ASBContract;

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Blank or whitespace-only lines are dropped, so each remaining line of the events
            // file becomes exactly one event.
            var events = File.ReadAllLines(args[1]).Where(line => line.Trim().Length > 0).Select(ReadEvent).ToList();
            Console.WriteLine("Read {0} events", events.Count);

            string error;
            var cache = new EventStorageDatabaseConnectionCache();
            // Arguments are evaluated left to right, so error is read only after Initialize has
            // set it; a failure here returns 1 before any connection is made.
            if (!Step("Cache Initialize", cache.Initialize(args[0], out error), error))
            {
                return 1;
            }

            using (var connection = new EventStorageDatabaseConnection())
            {
                IEventStorageDatabaseConnection host = connection;
                // The && chain stops at the first failed step, so StoreEventBatch runs only after
                // Initialize and Connect succeed.
                bool ok = Step("Initialize", host.Initialize(cache, out error), error)
                    && Step("Connect", host.Connect(out error), error)
                    && Step("StoreEventBatch", host.StoreEventBatch(events, out error), error);
                // The call sits left of "&& ok" so Disconnect and Uninitialize still run after an
                // earlier failure; any failure gives exit code 1.
                ok = Step("Disconnect", host.Disconnect(out error), error) && ok;
                ok = Step("Cache Uninitialize", cache.Uninitialize(out error), error) && ok;
                return ok ? 0 : 1;
            }
        }

        private static ArchestrAEvent ReadEvent(string line)
        {
            // A pair is split only at its first '=', so "Area=A=1" gives Area "A=1"; a pair with
            // no '=' gets an empty value.
            var properties = line.Split(';').Select(pair => pair.Split(new[] { '=' }, 2))
                .Select(pair => new NamedValue { Name = pair[0].Trim(), Value = new Variant { Item = pair.Length > 1 ? pair[1] : string.Empty, ItemElementName = ItemChoiceType.String } })
                .ToArray();
            // The name match is case-sensitive, and without a Type pair the event's Type stays
            // null.
            var type = properties.FirstOrDefault(p => p.Name == "Type");
            return new ArchestrAEvent { Id = Guid.NewGuid(), EventTime = DateTime.UtcNow, Type = type == null ? null : (string)type.Value.Item, Properties = properties };
        }

        private static bool Step(string name, bool ok, string error)
        {
            Console.WriteLine(ok ? "{0}: ok" : "{0}: failed: {1}", name, error);
            return ok;
        }
    }
}
