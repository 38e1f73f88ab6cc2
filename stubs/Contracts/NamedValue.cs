// Stand-in for the service-bus contract's named value that the event contract carries.
// It holds only the members that the library and its example call.
namespace ArchestrAServices.ASBContract
{
    public enum ItemChoiceType
    {
        String,
    }

    public class NamedValue
    {
        public string Name { get; set; }

        public Variant Value { get; set; }
    }

    public class Variant
    {
        public object Item { get; set; }

        public ItemChoiceType ItemElementName { get; set; }
    }
}
