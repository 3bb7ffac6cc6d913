/*
 * Turns process arguments into CommandLineOptions. Parse scans for each '-wh' marker, reads the
 * command word after it and then that command's value, and passes both to a setter looked up in a
 * case-insensitive table. A field may be set more than once only with the same value. After the
 * scan, settings without a guid are rejected. Each malformed case throws ServerStartupException
 * instead of being skipped.
 */
using System;
using System.Collections.Generic;
using Worldhalla.Plugin.Core;

namespace Worldhalla.Plugin
{
    /// <summary> What the '-wh' options ask for. </summary>
    public sealed class CommandLineOptions
    {
        public bool IsEmpty { get; internal set; } = true;

        /// <summary> '-wh guid', may be null. </summary>
        public string? worldgenGuid;

        /// <summary> '-wh settings', may be null. </summary>
        public string? settings;

        /// <summary> Where the worldgen options came from, for error messages. </summary>
        public string origin = "'-wh' options";
    }

    public static class CommandLine
    {
        public const string PREFIX = "-wh";

        /// <summary>
        /// Keys match regardless of case, so '-wh GUID x' works. The same key list is printed in
        /// the error messages.
        /// </summary>
        private static readonly Dictionary<string, Action<CommandLineOptions, string>> Commands = new(StringComparer.OrdinalIgnoreCase)
        {
            ["guid"] = (options, value) => SetOnce(ref options.worldgenGuid, value, "worldgen guids"),
            ["settings"] = (options, value) => SetOnce(ref options.settings, value, "worldgen settings")
        };

        /// <summary> Walks the arguments; any unknown '-wh' command throws instead of being ignored. </summary>
        public static CommandLineOptions Parse(IReadOnlyList<string> args)
        {
            CommandLineOptions options = new();
            for (int arg = 0; arg < args.Count; arg++)
            {
                if (!string.Equals(args[arg], PREFIX, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (arg + 1 >= args.Count)
                    throw new ServerStartupException($"'{PREFIX}' is missing a command, expected one of: " + string.Join(", ", Commands.Keys));

                // The pre-increments consume the command word and its value, so neither is
                // examined again as a possible '-wh'. For example, [-wh, guid, abc] leaves arg at
                // 2 after the value, and the loop ends.
                string command = args[++arg];
                if (!Commands.TryGetValue(command, out var set))
                    throw new ServerStartupException($"Unknown command '{PREFIX} {command}', expected one of: " + string.Join(", ", Commands.Keys));
                if (arg + 1 >= args.Count)
                    throw new ServerStartupException($"'{PREFIX} {command}' is missing a value");

                set(options, args[++arg]);
                // Cleared only after a command and its value were both accepted.
                options.IsEmpty = false;
            }

            // Checked after the whole scan, so '-wh settings s -wh guid g' is accepted in either
            // order.
            if (options.settings is not null && options.worldgenGuid is null)
                throw new ServerStartupException($"'{PREFIX} settings' needs a worldgen to apply to, pass one with '{PREFIX} guid'");

            return options;
        }

        private static void SetOnce(ref string? field, string value, string what)
        {
            // A repeat with the same value passes: '-wh guid a -wh guid a' is fine, while '-wh
            // guid a -wh guid b' throws.
            if (field is not null && field != value)
                throw new ServerStartupException($"Conflicting {what} '{field}' and '{value}'");

            field = value;
        }
    }
}
