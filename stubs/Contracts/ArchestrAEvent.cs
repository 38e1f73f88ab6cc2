// Stand-in for the event contract type that the host service hands to this plug-in.
// It holds only the members that the library and its example call.
namespace ArchestrAEvents.Contract
{
    using System;
    using ArchestrAServices.ASBContract;

    public class ArchestrAEvent
    {
        public Guid Id { get; set; }

        public Guid ID
        {
            get { return this.Id; }
            set { this.Id = value; }
        }

        public DateTime EventTime { get; set; }

        public string System { get; set; }

        public string Source { get; set; }

        public string Area { get; set; }

        public string EventType { get; set; }

        public string Type
        {
            get { return this.EventType; }
            set { this.EventType = value; }
        }

        public int Priority { get; set; }

        public int Severity { get; set; }

        public string DisplayText { get; set; }

        public NamedValue[] Properties { get; set; }
    }
}
