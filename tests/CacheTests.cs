/*
 * Checks how the connection cache keeps its connection string and how GetEventDataSet turns events
 * into a DataSet with separate Events and Alarms tables. Properties are parsed into typed columns,
 * and account strings are split into domain and user. Properties with no column of their own are
 * packed into User3, and alarm states become transitions and acknowledgement counts. The tests run
 * in the serial collection because the tag-name option is static and the console is captured.
 */
namespace EventStorage.Tests
{
    using System.Data;
    using System.Linq;
    using ArchestrAEvents.EventStorage.Contract;
    using Xunit;

    [Collection("serial")]
    public class CacheTests
    {
        [Fact]
        public void InitializeKeepsTheConnectionStringAndRefusesABlankOne()
        {
            var cache = new EventStorageDatabaseConnectionCache();
            string error;

            // Initialize reports success through its return value and puts any message in the out
            // parameter.
            Assert.True(cache.Initialize("Data Source=127.0.0.1,1433", out error));
            Assert.Equal("Data Source=127.0.0.1,1433", cache.ConnectionString);
            Assert.True(cache.Uninitialize(out error));

            // A string of only whitespace counts as blank and is refused.
            Assert.False(new EventStorageDatabaseConnectionCache().Initialize("  ", out error));
            Assert.Contains("Connection string cannot be empty", error);
        }

        [Fact]
        public void GetEventDataSetMapsEventsAndAlarmsToTheirTables()
        {
            var cache = new EventStorageDatabaseConnectionCache();
            string error;
            Assert.True(cache.Initialize("Data Source=127.0.0.1,1433", out error));
            var written = TestEvents.Make("Application.Write", "Source_ProcessVariable=Tank1.Level", "ValueString=42.5", "User_Account=PLANT\\jsmith", "User_NodeName=HMI07", "User_Name=John Smith", "Priority=500", "Shift=B");
            var verified = TestEvents.Make("Application.Write", "User_Account=PLANT\\jsmith", "User_Name=John Smith", "Verifier_Name=Jane Roe", "Verifier_Account=QA\\jroe");
            var set = TestEvents.Make("Alarm.Set", "IsAlarm=True", "Alarm_ID=6f1c2a10-3b4d-4e5f-8a9b-0c1d2e3f4a5b", "Source_ProcessVariable=Tank1.Level", "Source_ConditionVariable=Tank1.Level.Hi", "Alarm_State=ACK_ALM", "Alarm_UnAckDurationMs=90061001", "User_Account=PLANT\\jsmith", "Batch=7");
            var cleared = TestEvents.Make(null, "IsAlarm=True", "Alarm_ID=0a9b8c7d-6e5f-4a3b-2c1d-0e9f8a7b6c5d", "Source_ConditionVariable=Valve3.Fault", "InTouchType=Alarm.Clear", "Alarm_IsSilenced=True");
            // An alarm without Alarm_ID is skipped with a warning, so it appears in neither table.
            var noId = TestEvents.Make("Alarm.Set", "IsAlarm=True", "Source_ProcessVariable=Pump2.Speed");

            DataSet dataSet;
            using (var console = new ConsoleCapture())
            {
                // Each table keeps batch order: written then verified in Events, set then cleared
                // in Alarms.
                dataSet = cache.GetEventDataSet(new[] { written, set, noId, verified, cleared });
                Assert.Contains("Warning [aahEventStorageSQLEventStore] WARN: Skipping validation", console.Text);
            }

            var events = dataSet.Tables["Events"].Rows;
            Assert.Equal(2, events.Count);
            // Event Guids are stored as 32 uppercase hex digits with no dashes.
            Assert.Equal(written.Id.ToString("N").ToUpperInvariant(), events[0]["EventGuid"]);
            Assert.Equal("Tank1.Level", events[0]["TagName"]);
            Assert.Equal(42.5, events[0]["EventValue"]);
            Assert.Equal((short)500, events[0]["EventPriority"]);
            Assert.Equal("jsmith", events[0]["OperatorName"]);
            Assert.Equal("HMI07", events[0]["OperatorNode"]);
            // User_Account is split at its backslash: the part before goes to OperatorDomain and
            // the part after goes to OperatorName.
            Assert.Equal("PLANT", events[0]["OperatorDomain"]);
            Assert.Equal("John Smith", events[0]["OperatorFullName"]);
            // A property with no column of its own is packed as Name|Type|Length|Value; Shift=B
            // gives length 1 for its one-character value.
            Assert.Equal("Shift|String|1|B", events[0]["User3"]);
            // When Verifier_ fields are present, each operator column holds the user's value, a
            // comma, then the verifier's value.
            Assert.Equal("John Smith,Jane Roe", events[1]["OperatorFullName"]);
            Assert.Equal("PLANT,QA", events[1]["OperatorDomain"]);
            Assert.Equal("jsmith,jroe", events[1]["OperatorName"]);

            var alarms = dataSet.Tables["Alarms"].Rows;
            Assert.Equal(2, alarms.Count);
            Assert.Equal("6F1C2A103B4D4E5F8A9B0C1D2E3F4A5B", alarms[0]["AlarmGuid"]);
            Assert.Equal("Tank1.Level", alarms[0]["TagName"]);
            Assert.Equal("jsmith", alarms[0]["OperatorName"]);
            Assert.Equal("PLANT", alarms[0]["OperatorDomain"]);
            // 90061001 ms is one day (86400000), one hour (3600000), one minute (60000), one
            // second and one millisecond, written as a three-digit day count then hh:mm:ss.fff.
            Assert.Equal("001 01:01:01.001", alarms[0]["UnACKDuration"]);
            // ACK_ALM yields the transition ALM, with no outstanding acknowledgements and the
            // alarm still active.
            Assert.Equal("ALM", alarms[0]["AlarmTransition"]);
            Assert.Equal(0, alarms[0]["OutstandingACKs"]);
            Assert.Equal(true, alarms[0]["IsActive"]);
            // Several leftover properties are joined with semicolons; Tank1.Level.Hi has 14
            // characters.
            Assert.Equal("Source_ConditionVariable|String|14|Tank1.Level.Hi;Batch|String|1|7", alarms[0]["User3"]);
            // Type is null here, yet InTouchType=Alarm.Clear gives RTN; with no
            // Source_ProcessVariable, the tag name is the condition variable.
            Assert.Equal("Valve3.Fault", alarms[1]["TagName"]);
            Assert.Equal("RTN", alarms[1]["AlarmTransition"]);
            Assert.Equal(1, alarms[1]["OutstandingACKs"]);
            Assert.Equal(false, alarms[1]["IsActive"]);

            // The option is static, so it is reset in finally lest later tests take alarm tag
            // names from condition variables.
            cache.UseConditionVariableAsTagnames = true;
            try
            {
                Assert.Equal("Tank1.Level.Hi", cache.GetEventDataSet(new[] { set }).Tables["Alarms"].Rows[0]["TagName"]);
            }
            finally
            {
                cache.UseConditionVariableAsTagnames = false;
            }

            // A batch holding only alarms produces no Events table at all, not an empty one.
            Assert.Null(cache.GetEventDataSet(new[] { set }).Tables["Events"]);
        }
    }
}
