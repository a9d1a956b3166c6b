/*
 * Descends the command tree by consuming leading arguments that name child commands. It then runs
 * the deepest command reached with the remaining arguments. A help request met on the way shows
 * that level's help; e.g. ["cert", "-h", "enroll"] shows cert's help.
 */
using System.Linq;

namespace Tools
{
    public class CommandParser
    {
        public void Parse(string[] args, Command command)
        {
            Command? currentCommand = command;
            int index = 0;
            while (index < args.Length && currentCommand != null)
            {
				if (args[index] == "-h" || args[index] == "--help")
				{
					currentCommand.ShowHelp();
					return;
				}

                if (currentCommand.SubCommands.ContainsKey(args[index]))
                {
                    currentCommand = currentCommand.SubCommands[args[index]];
                    index++;
                }
                else
                {
                    // The first non-child argument ends the descent, and it goes to Run along with
                    // everything after it.
                    break;
                }
            }

            currentCommand?.Run([.. args.Skip(index)]);
        }

        public void ShowHelp(Command command)
        {
            command.ShowHelp();
        }
    }
}
