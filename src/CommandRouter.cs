/*
 * Keeps a case-insensitive table of /mm subcommands with optional help text. Dispatch sends a
 * typed line to the matching handler and answers help, empty and unknown input itself.
 */
using System;
using System.Collections.Generic;
using Decal.Adapter;
using VirindiViewService.Controls;

namespace MosswartMassacre
{
    internal class CommandRouter
    {
        private readonly Dictionary<string, (Action<string[]> handler, string description)> _commands =
            new Dictionary<string, (Action<string[]>, string)>(StringComparer.OrdinalIgnoreCase);

        internal void Register(string name, Action<string[]> handler, string description = "")
        {
            // Registering a name again replaces its earlier handler and description.
            _commands[name] = (handler, description);
        }

        /// <summary>Parses and dispatches a /mm command. Returns true if the command was recognized.</summary>
        internal bool Dispatch(string rawText)
        {
            // The first three characters are dropped, so "/mm" alone becomes [""] after Trim and
            // Split and takes the usage branch. Handlers receive the whole array, with the command
            // name at index 0.
            string[] args = rawText.Substring(3).Trim().Split(' ');

            if (args.Length == 0 || string.IsNullOrEmpty(args[0]))
            {
                PluginCore.WriteToChat("Usage: /mm <command>. Try /mm help");
                return true;
            }

            string primaryCommand = args[0].ToLower();

            // help is answered before the table lookup, so a registered "help" entry would never
            // be reached.
            if (primaryCommand == "help")
            {
                PrintHelp();
                return true;
            }

            if (_commands.TryGetValue(primaryCommand, out var entry))
            {
                entry.handler(args);
                return true;
            }

            PluginCore.WriteToChat($"Unknown /mm command: {primaryCommand}. Try /mm help");
            // Only an unrecognized command returns false; usage and help both count as handled.
            return false;
        }

        private void PrintHelp()
        {
            PluginCore.WriteToChat("Mosswart Massacre Commands:");
            foreach (var kvp in _commands)
            {
                // Commands registered without a description are left out of the list, and
                // {Key,-18} pads each name to 18 columns.
                if (!string.IsNullOrEmpty(kvp.Value.description))
                    PluginCore.WriteToChat($"/mm {kvp.Key,-18} - {kvp.Value.description}");
            }
        }
    }
}
