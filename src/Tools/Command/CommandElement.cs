/*
 * Immutable base for options and flags: long name, short name (null when omitted), help text and
 * listing order.
 */
namespace Tools
{
    public abstract class CommandElement(string name, string shortName, string description, int sortOrder = 0)
    {
        public string Name { get; } = name;
        public string ShortName { get; } = shortName;
        public string Description { get; } = description;
        public int SortOrder { get; } = sortOrder;
    }
}
