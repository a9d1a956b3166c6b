/*
 * Defines a tree of named commands, each holding options that take a value, flags that take none,
 * child commands and an optional action. Run consumes an argument array in one of three ways. A
 * help request or an empty array prints help. A leading child name hands the rest of the array to
 * that child. Otherwise the arguments are matched against this command's options and flags to fill
 * a CommandContext, which is passed to the action. Builder methods return the same instance, so a
 * whole tree can be declared in one chained expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tools
{
    public class Command
    {
        private readonly string _name;
        private readonly string _description;
        private readonly string _longDescription;
        /// <summary>
        /// Null for commands that only group children; Run then reports any first argument that is
        /// not a child name as unknown.
        /// </summary>
        private Action<CommandContext> _action;

        public string Name => _name;
        /// <summary>
        /// Exposes the live child dictionary, which CommandParser walks to reach the deepest named
        /// command before calling Run.
        /// </summary>
        public Dictionary<string, Command> SubCommands => _subCommands;

        private readonly List<CommandOption> _options = new List<CommandOption>();
        private readonly List<CommandFlag> _flags = new List<CommandFlag>();
        private readonly Dictionary<string, Command> _subCommands = [];

        public string Description => _description;

        public Command(string name, string description, string longDescription = "")
        {
            _name = name;
            _description = description;
            _longDescription = longDescription;
            // Every command gets the help option with sort order 1000, so it lists after elements
            // added with the default order 0. Run intercepts -h and --help before any parsing, so
            // this entry serves the help listing only.
            AddOption("help", "h", "Show help", 1000);
        }

        public Command AddOption(string name, string shortName, string description, int sortOrder = 0)
        {
            // Elements are appended without a duplicate check, and parsing uses FirstOrDefault, so
            // the earliest registration of a name wins.
            _options.Add(new CommandOption(name, shortName, description, sortOrder));
            return this;
        }

        /// <summary>
        /// Without a short name the option can only be given in the -- form, because single-dash
        /// lookups compare against a null ShortName and never match.
        /// </summary>
        public Command AddOption(string name, string description, int sortOrder = 0) => AddOption(name, null!, description, sortOrder);

        public Command AddFlag(string name, string shortName, string description, int sortOrder = 0)
        {
            _flags.Add(new CommandFlag(name, shortName, description, sortOrder));
            return this;
        }

        public Command AddFlag(string name, string description, int sortOrder = 0) => AddFlag(name, null!, description, sortOrder);

        public Command AddCommand(Command command)
        {
            // Re-adding a child with an existing name replaces the earlier one.
            _subCommands[command._name] = command;
            return this;
        }

        public Command SetAction(Action<CommandContext> action)
        {
            _action = action;
            // The verbose flag is registered only when an action is set, with order 10001 so it
            // lists after help.
            AddFlag("verbose", "v", "Show verbose output", 10001);
            return this;
        }

        public void Run(string[] args)
        {
            // Help wins over everything: -h or --help anywhere in the array, even where an option
            // value is expected, prints help and nothing runs. An empty array also prints help, so
            // Run never calls an action with no arguments.
            if (args.Length == 0 || args.Contains("-h") || args.Contains("--help"))
            {
                ShowHelp();
                return;
            }

            // Only the first argument is tested against child names; e.g. ["enroll", "-p", "out"]
            // on cert calls enroll.Run(["-p", "out"]).
            if (_subCommands.ContainsKey(args[0]))
            {
                _subCommands[args[0]].Run([.. args.Skip(1)]);
                return;
            }

            if (_action != null)
            {
                var context = new CommandContext
                {
                    Arguments = [],
                    Options = [],
                    Flags = []
                };

                // Single left-to-right pass; i is advanced past an option's value so that value is
                // not parsed again as an argument.
                for (int i = 0; i < args.Length; i++)
                {
                    // The long form is checked first, since every "--x" also starts with "-".
                    if (args[i].StartsWith("--"))
                    {
                        string optionName = args[i].Substring(2);
                        var option = _options.FirstOrDefault(o => o.Name == optionName);
                        var flag = _flags.FirstOrDefault(f => f.Name == optionName);

                        if (option != null)
                        {
                            // The value is the next element unless it starts with "--"; e.g.
                            // --path -x stores "-x" as the path. A missing value prints a message
                            // and returns without calling the action.
                            if (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
                            {
                                // Values are stored under the long name whichever form was used,
                                // and a repeated option overwrites its earlier value.
                                context.Options[option.Name] = args[i + 1];
                                i++;
                            }
                            else
                            {
                                Console.WriteLine($"Option --{option.Name} requires a value.");
                                return;
                            }
                        }
                        else if (flag != null)
                        {
                            // Flags are a set, so giving one twice has no extra effect.
                            context.Flags.Add(flag.Name);
                        }
                        else
                        {
                            // Any unregistered name stops parsing, and the action does not run.
                            Console.WriteLine($"Unknown option or flag: --{optionName}");
                            return;
                        }
                    }
                    else if (args[i].StartsWith("-"))
                    {
                        // A lone "-" gives an empty short name, which matches no registered
                        // element and is reported as unknown.
                        string shortName = args[i].Substring(1);
                        var option = _options.FirstOrDefault(o => o.ShortName == shortName);
                        var flag = _flags.FirstOrDefault(f => f.ShortName == shortName);

                        if (option != null)
                        {
                            // The short form refuses any value beginning with a single dash, so -e
                            // -5 reports a missing value while --expires -5 accepts it.
                            if (i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                            {
                                context.Options[option.Name] = args[i + 1];
                                i++;
                            }
                            else
                            {
                                Console.WriteLine($"Option -{option.ShortName} requires a value.");
                                return;
                            }
                        }
                        else if (flag != null)
                        {
                            context.Flags.Add(flag.Name);
                        }
                        else
                        {
                            Console.WriteLine($"Unknown option or flag: -{shortName}");
                            return;
                        }
                    }
                    else
                    {
                        // Anything without a leading dash becomes a positional argument, kept in
                        // order.
                        context.Arguments.Add(args[i]);
                    }
                }

                _action(context);
            }
            else
            {
                // Reached only when the first argument is not a child and no action exists, as
                // when a grouping command gets an unknown word.
                Console.WriteLine($"Unknown command: {args[0]}. Use -h for help.");
            }
        }

        public void ShowHelp()
        {
            Console.WriteLine($"Command: {_name}");
            Console.WriteLine($"Description: {_description}");
            if (!string.IsNullOrEmpty(_longDescription))
            {
                Console.WriteLine($"Details: {_longDescription}");
            }
            Console.WriteLine();

            ShowElements("Options", _options);
            ShowElements("Flags", _flags);

            if (_subCommands.Any())
            {
                // The widest child name sets the column width so the descriptions line up.
                int maxKeyLength = _subCommands.Keys.Max(key => key.Length);

                Console.WriteLine("Subcommands:");
                foreach (var subCommand in _subCommands)
                {
                    Console.WriteLine($"  {subCommand.Key.PadRight(maxKeyLength)}    {subCommand.Value._description}");
                }
                Console.WriteLine();
            }

            Console.WriteLine("Usage:");
            if (_subCommands.Any())
            {
                Console.WriteLine($"  {_name} [options] [flags] [subcommands]");
            }
            else
            {
                Console.WriteLine($"  {_name} [options] [flags]");
            }
            Console.WriteLine();

            Console.WriteLine("Examples:");
            Console.WriteLine($"  {_name} --help");

            if (_options.Any())
            {
                // Because the constructor registers help first, this example always shows the help
                // option.
                Console.WriteLine($"  {_name} --{_options.First().Name} <value>");
            }

            if (_flags.Any())
            {
                // Takes the first flag in registration order, not sort order.
                Console.WriteLine($"  {_name} --{_flags.First().Name}");
            }

            if (_subCommands.Any())
            {
                Console.WriteLine($"  {_name} {_subCommands.First().Key}");
            }
        }

        private void ShowElements<T>(string title, List<T> elements) where T : CommandElement
        {
            if (elements.Any())
            {
                // OrderBy is stable, so elements with equal sort order keep their registration
                // order.
                var sortedElements = elements.OrderBy(e => e.SortOrder).ToList();

                // Width is the name length plus, when a short name exists, its "-x, " prefix
                // (short length + 3). E.g. help/h gives 4+4=8 and ignore-errors gives 13, so the
                // maximum is 13.
                int maxElementNameLength = sortedElements.Max(e => e.Name.Length + (e.ShortName != null ? e.ShortName.Length + 3 : 0));

                Console.WriteLine($"{title}:");
                foreach (var element in sortedElements)
                {
                    string shortNamePart = element.ShortName != null ? $"-{element.ShortName}, " : string.Empty;
                    // Padding the name to the width minus the prefix length evens out the column:
                    // "-h, --" plus help padded to 9 and "--" plus ignore-errors padded to 13 both
                    // take 15 characters.
                    Console.WriteLine($"  {shortNamePart}--{element.Name.PadRight(maxElementNameLength - shortNamePart.Length)}    {element.Description}");
                }
                Console.WriteLine();
            }
        }
        public void ShowSubCommandHelp(string subCommandName)
        {
            // Looks up direct children only, not deeper descendants.
            if (_subCommands.ContainsKey(subCommandName))
            {
                _subCommands[subCommandName].ShowHelp();
            }
            else
            {
                Console.WriteLine($"Unknown subcommand: {subCommandName}. Use -h for help.");
            }
        }
    }
}
