// Stand-in for the host's logger: one logger per identity, each message written as one line
// with its level and identity to the console.
namespace ArchestrAAlarmsAndEvents.Logger
{
    using System;
    using System.Collections.Concurrent;
    using System.Globalization;

    public class ArchestrALogger
    {
        private static readonly ConcurrentDictionary<string, ArchestrALogger> Loggers = new ConcurrentDictionary<string, ArchestrALogger>();

        private readonly string identity;

        private ArchestrALogger(string identity)
        {
            this.identity = identity;
        }

        public static ArchestrALogger GetInstance(string identity)
        {
            return Loggers.GetOrAdd(identity, name => new ArchestrALogger(name));
        }

        public void Trace(string format, params object[] args)
        {
            this.Write("Trace", format, args);
        }

        public void Warning(string format, params object[] args)
        {
            this.Write("Warning", format, args);
        }

        private void Write(string level, string format, object[] args)
        {
            // A message given with no args is already formatted and may hold braces.
            string message = args == null || args.Length == 0 ? format : string.Format(CultureInfo.CurrentCulture, format, args);
            Console.WriteLine("{0} [{1}] {2}", level, this.identity, message);
        }
    }
}
