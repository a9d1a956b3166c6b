/*
 * Marks an element taking no value; Run records only its presence.
 */
namespace Tools
{
    public class CommandFlag(string name, string shortName, string description, int sortOrder = 0) : CommandElement(name, shortName, description, sortOrder)
    {
    }
}
