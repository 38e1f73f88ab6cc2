namespace EventStorage.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using ArchestrAEvents.Contract;
    using ArchestrAServices.ASBContract;
    using Microsoft.Win32;
    using Xunit;

    // The library keeps static state (the tag-name option, the logger) and the tests share the
    // console and the registry, so they run one at a time.
    [CollectionDefinition("serial", DisableParallelization = true)]
    public class SerialCollection
    {
    }

    internal static class TestEvents
    {
        /// <summary>An event with a new Guid, the current UTC time and the given "Name=Value" properties.</summary>
        public static ArchestrAEvent Make(string type, params string[] properties)
        {
            return new ArchestrAEvent
            {
                Id = Guid.NewGuid(),
                EventTime = DateTime.UtcNow,
                Type = type,
                Properties = properties.Select(p => p.Split(new[] { '=' }, 2))
                    .Select(p => new NamedValue { Name = p[0], Value = new Variant { Item = p[1], ItemElementName = ItemChoiceType.String } })
                    .ToArray(),
            };
        }
    }

    /// <summary>The registry key that the connection reads, kept in a folder of the tests' own.</summary>
    internal static class TestRegistry
    {
        private const string KeyName = "SOFTWARE\\ArchestrA\\Historian\\Programs\\aahEventStorage";

        static TestRegistry()
        {
            // Mono reads the machine registry's folder once, at the first registry call.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "EventStorage.Tests.registry"));
        }

        public static void Write(string traceEvents, int archivePurgeRecordsLimit, string useConditionVariableAsTagnames)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(KeyName))
            {
                key.SetValue("TraceEvents", traceEvents);
                key.SetValue("ArchivePurgeRecordsLimit", archivePurgeRecordsLimit);
                key.SetValue("UseConditionVariableAsTagnames", useConditionVariableAsTagnames);
            }
        }

        public static void Remove()
        {
            Registry.LocalMachine.DeleteSubKeyTree(KeyName, false);
        }
    }

    /// <summary>Collects what the logger stand-in writes to the console.</summary>
    internal sealed class ConsoleCapture : IDisposable
    {
        private readonly TextWriter original = Console.Out;
        private readonly StringWriter writer = new StringWriter();

        public ConsoleCapture()
        {
            Console.SetOut(TextWriter.Synchronized(this.writer));
        }

        public string Text
        {
            get { return this.writer.ToString(); }
        }

        public void Dispose()
        {
            Console.SetOut(this.original);
        }
    }
}
