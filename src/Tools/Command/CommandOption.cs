/*
 * Marks an element whose following argument is read as its value.
 */
namespace Tools
{
    public class CommandOption(string name, string shortName, string description, int sortOrder = 0) : CommandElement(name, shortName, description, sortOrder)
    {
    }
}
