/*
 * Runs EventStorageDatabaseConnection against an in-process TDS server on a free loopback port.
 * Initialized writes the registry key and sets up a cache and a connection, and Open also
 * connects. The tests cover connecting, storing mixed batches into the Events and Alarms tables,
 * error returns, tracing to a log file, the purge warning, and the retry rules for timeouts and
 * deadlocks. FailInserts queues error numbers for successive insert attempts, with 0 meaning
 * success, and Inserts counts every attempt across calls.
 */
namespace EventStorage.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using ArchestrAEvents.Contract;
    using ArchestrAEvents.EventStorage.Contract;
    using SqlServerStandIn;
    using Xunit;

    [Collection("serial")]
    public class StoreTests
    {
        private const string Database = "aahEventStorage";

        [Fact]
        public void ConnectOpensTheDatabaseAndDisconnectClosesIt()
        {
            string error;
            // Port 0 lets the system pick a free port, which is read back through Port.
            using (var server = new TdsServer(0))
            using (var connection = Open(server.Port, "False", 1000))
            {
                Assert.True(connection.Disconnect(out error));
                Assert.Null(error);
                Assert.True(connection.Connect(out error), error);
            }

            // Taking a free port and then closing the listener leaves a port where nothing
            // answers, so Connect must fail and say why.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var nowhere = Initialized(port, "False", 1000);
            Assert.False(nowhere.Connect(out error));
            Assert.False(string.IsNullOrEmpty(error));
        }

        [Fact]
        public void StoreEventBatchStoresEveryRowAndTracesTheCounts()
        {
            var written = TestEvents.Make("Application.Write", "Source_ProcessVariable=Tank1.Level", "ValueString=42.5", "Priority=500");
            var started = TestEvents.Make("Application.Start", "Source_ProcessVariable=Pump1");
            var set = TestEvents.Make("Alarm.Set", "IsAlarm=True", "Alarm_ID=6f1c2a10-3b4d-4e5f-8a9b-0c1d2e3f4a5b", "Source_ProcessVariable=Tank1.Level", "ValueString=95.5");
            string error;
            using (var server = new TdsServer(0))
            using (var connection = Open(server.Port, "False", 1000))
            using (var console = new ConsoleCapture())
            {
                // The null entry is skipped, and the count line lists two events and one alarm.
                Assert.True(connection.StoreEventBatch(new[] { written, set, null, started }, out error), error);
                Assert.Contains("2 Events and 1 Alarms saved to database", console.Text);

                var events = server.Rows(Database, TdsServer.EventsTable);
                // Rows read back from the server keep batch order.
                Assert.Equal(new[] { written.Id.ToString("N").ToUpperInvariant(), started.Id.ToString("N").ToUpperInvariant() }, events.Select(r => r["EventGuid"]));
                Assert.Equal("Tank1.Level", events[0]["TagName"]);
                Assert.Equal(42.5, events[0]["EventValue"]);
                Assert.Equal((short)500, events[0]["EventPriority"]);
                Assert.Equal(written.EventTime, events[0]["EventTimeStamp"]);
                // Without ValueString, the EventValue column is null.
                Assert.Null(events[1]["EventValue"]);

                var alarm = server.Rows(Database, TdsServer.AlarmsTable).Single();
                Assert.Equal("6F1C2A103B4D4E5F8A9B0C1D2E3F4A5B", alarm["AlarmGuid"]);
                // An alarm's ValueString fills AlarmValue.
                Assert.Equal(95.5, alarm["AlarmValue"]);
                Assert.Equal(true, alarm["IsActive"]);
                Assert.Equal("ALM", alarm["AlarmTransition"]);
            }
        }

        [Fact]
        public void StoreEventBatchErrorPaths()
        {
            string error;
            var batch = new[] { TestEvents.Make("Application.Write", "Source_ProcessVariable=Tank1.Level") };
            // Storing before Initialize fails with this fixed message.
            Assert.False(new EventStorageDatabaseConnection().StoreEventBatch(batch, out error));
            Assert.Equal("Event Cache Store is not Available", error);

            using (var server = new TdsServer(0))
            using (var connection = Open(server.Port, "False", 1000))
            {
                // A null batch counts as nothing to store and succeeds with no error.
                Assert.True(connection.StoreEventBatch(null, out error));
                Assert.Null(error);

                // With the server gone, the store fails and no row reaches the table.
                server.Dispose();
                Assert.False(connection.StoreEventBatch(batch, out error));
                Assert.False(string.IsNullOrEmpty(error));
                Assert.Empty(server.Rows(Database, TdsServer.EventsTable));
            }
        }

        [Fact]
        public void StoredEventsAreTracedToTheLogFile()
        {
            var batch = new[] { TestEvents.Make("Application.Write", "Source_ProcessVariable=Tank1.Level"), TestEvents.Make("Application.Start") };
            // With TraceEvents set to True, stored events are written to this file under the
            // common application data folder.
            string logFile = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ArchestrA\\Historian\\EventStorage\\Logs"), "aahSQLEventStore.log");
            string error;
            using (var server = new TdsServer(0))
            using (var connection = Open(server.Port, "True", 1000))
            {
                Assert.True(connection.StoreEventBatch(batch, out error), error);
            }

            // The file is written on a background task.
            var expected = batch.Select(e => e.ToLogString().Substring(e.ToLogString().IndexOf("::", StringComparison.Ordinal))).ToList();
            // Lines are compared from :: onward because the leading time differs between the test
            // and the writer; the loop polls up to 50 times at 100 ms, about five seconds.
            for (int i = 0; i < 50 && !(File.Exists(logFile) && expected.All(File.ReadAllText(logFile).Contains)); i++)
            {
                Thread.Sleep(100);
            }

            var lines = File.ReadAllLines(logFile);
            Assert.All(expected, line => Assert.Contains(lines, l => l.EndsWith(line, StringComparison.Ordinal)));
        }

        [Fact]
        public void PurgeWarningIsLoggedWhenTheStoredRowsPassTheLimit()
        {
            // Three events and two alarms make five rows against a limit of 4.
            var batch = Enumerable.Range(0, 3).Select(i => TestEvents.Make("Application.Write"))
                .Concat(Enumerable.Range(0, 2).Select(i => TestEvents.Make("Alarm.Set", "IsAlarm=True", "Alarm_ID=" + Guid.NewGuid()))).ToList();
            string error;
            using (var server = new TdsServer(0))
            {
                using (var connection = Open(server.Port, "False", 4))
                using (var console = new ConsoleCapture())
                {
                    Assert.True(connection.StoreEventBatch(batch, out error), error);
                    // The total counts rows in both tables, so 5 exceeds 4 and the warning
                    // appears.
                    Assert.Contains("Total Events And Alarms Count 5", console.Text);
                    Assert.Contains("Warning [aahEventStorageSQLEventStore] Consider purging or archiving", console.Text);
                }

                // This is the same server with a higher limit: one more row brings the total to 6,
                // under 100, so no warning appears.
                using (var connection = Open(server.Port, "False", 100))
                using (var console = new ConsoleCapture())
                {
                    Assert.True(connection.StoreEventBatch(batch.Take(1), out error), error);
                    Assert.Contains("Total Events And Alarms Count 6", console.Text);
                    Assert.DoesNotContain("Consider purging", console.Text);
                }
            }
        }

        [Fact]
        public void TimeoutsRetryInHalfSizedChunksDownTo50()
        {
            var batch = Enumerable.Range(0, 120).Select(i => TestEvents.Make("Application.Write")).ToList();
            string error;
            using (var server = new TdsServer(0))
            using (var connection = Open(server.Port, "False", 1000))
            {
                // 120 times out; at 60 the first chunk is stored and the second times out, so the
                // transaction rolls back; at 30 a timeout is no longer retried.
                server.FailInserts(-2, 0, -2, -2);
                Assert.False(connection.StoreEventBatch(batch, out error));
                Assert.Contains("failed with error -2", error);
                // Four attempts were made: 120, 60, 60 and 30.
                Assert.Equal(4, server.Inserts);
                // Nothing remains, not even the first 60-row chunk.
                Assert.Empty(server.Rows(Database, TdsServer.EventsTable));

                // A single timeout at 120 leaves two 60-row chunks that are both stored: three
                // more attempts and all 120 rows.
                server.FailInserts(-2);
                Assert.True(connection.StoreEventBatch(batch, out error), error);
                Assert.Equal(4 + 3, server.Inserts);
                Assert.Equal(120, server.Rows(Database, TdsServer.EventsTable).Count);
            }
        }

        [Fact]
        public void DeadlocksRetryAndOtherErrorsFail()
        {
            var batch = new[] { TestEvents.Make("Application.Write") };
            string error;
            using (var server = new TdsServer(0))
            using (var connection = Open(server.Port, "False", 1000))
            {
                // 1205 is SQL Server's deadlock-victim error; the batch is retried and the second
                // attempt stores the row.
                server.FailInserts(1205);
                Assert.True(connection.StoreEventBatch(batch, out error), error);
                Assert.Equal(2, server.Inserts);
                Assert.Single(server.Rows(Database, TdsServer.EventsTable));

                // Error 547 is not retried: one attempt, then failure, and the table still holds
                // only the row from before.
                server.FailInserts(547);
                Assert.False(connection.StoreEventBatch(batch, out error));
                Assert.Contains("failed with error 547", error);
                Assert.Equal(3, server.Inserts);
                Assert.Single(server.Rows(Database, TdsServer.EventsTable));
            }
        }

        /// <summary>
        /// Writes the registry key before Initialize reads it, then builds a cache whose connection
        /// string targets the local server; pooling is off, so each open makes a new physical
        /// connection.
        /// </summary>
        private static EventStorageDatabaseConnection Initialized(int port, string traceEvents, int archivePurgeRecordsLimit)
        {
            TestRegistry.Write(traceEvents, archivePurgeRecordsLimit, "False");
            var cache = new EventStorageDatabaseConnectionCache();
            string error;
            Assert.True(cache.Initialize("Data Source=127.0.0.1," + port + ";Initial Catalog=" + Database + ";User ID=sa;Password=standin;Pooling=false;Connect Timeout=5", out error), error);
            var connection = new EventStorageDatabaseConnection();
            Assert.True(connection.Initialize(cache, out error), error);
            return connection;
        }

        /// <summary>
        /// Returns a connection that is initialized and has connected successfully.
        /// </summary>
        private static EventStorageDatabaseConnection Open(int port, string traceEvents, int archivePurgeRecordsLimit)
        {
            var connection = Initialized(port, traceEvents, archivePurgeRecordsLimit);
            string error;
            Assert.True(connection.Connect(out error), error);
            return connection;
        }
    }
}
