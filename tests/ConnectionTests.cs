/*
 * Checks that initializing a connection with a cache reads the program's registry key and copies
 * its tag-name option onto the cache. It also checks that initializing fails when the cache is
 * null or the key is gone.
 */
namespace EventStorage.Tests
{
    using ArchestrAEvents.EventStorage.Contract;
    using Xunit;

    [Collection("serial")]
    public class ConnectionTests
    {
        [Fact]
        public void InitializeReadsTheRegistryKey()
        {
            var cache = new EventStorageDatabaseConnectionCache();
            string error;
            Assert.True(cache.Initialize("Data Source=127.0.0.1,1433", out error));
            // The arguments are TraceEvents, ArchivePurgeRecordsLimit and
            // UseConditionVariableAsTagnames.
            TestRegistry.Write("True", 4, "True");
            try
            {
                Assert.True(new EventStorageDatabaseConnection().Initialize(cache, out error));
                Assert.Null(error);
                Assert.True(cache.UseConditionVariableAsTagnames);

                Assert.False(new EventStorageDatabaseConnection().Initialize(null, out error));
                Assert.Contains("Argument Guid is null", error);

                TestRegistry.Remove();
                Assert.False(new EventStorageDatabaseConnection().Initialize(cache, out error));
                Assert.False(string.IsNullOrEmpty(error));
            }
            finally
            {
                // Resets the static option that the registry value turned on, so later tests start
                // without it.
                cache.UseConditionVariableAsTagnames = false;
            }
        }
    }
}
