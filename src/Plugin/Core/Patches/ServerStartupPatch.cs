/*
 * Lets a server pick a worldgen and its settings from the command line, or from new-world defaults
 * when the command line gives no options, and attaches that choice to a newly created world. A
 * prefix on ParseServerArguments discovers generators and resolves the request early, so that bad
 * input fails during argument parsing. The matching finalizer turns only ServerStartupException
 * into a logged error, an application quit and a false result. Inside GetCreateWorld, a transpiled
 * call to PrepareCreatedWorld resolves the request again and binds the chosen generator and
 * settings to the fresh world.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Worldhalla.API.Settings;
using Worldhalla.Plugin.Core.Extensions;

namespace Worldhalla.Plugin.Core.Patches
{
    [HarmonyPatch]
    public static class ServerStartupPatch
    {
        static CommandLineOptions ParseCommandLine()
            => CommandLine.Parse(Environment.GetCommandLineArgs());

        /// <summary>
        /// A null or empty parse falls back to NewWorldDefaults, so a bare command line can still
        /// request a worldgen.
        /// </summary>
        static CommandLineOptions ReadRequest()
        {
            var cli = ParseCommandLine();
            return (cli == null || cli.IsEmpty)
                ? NewWorldDefaults.ToOptions()
                : cli;
        }

        /// <summary>
        /// A null return means no worldgen GUID was requested, and the world is left to vanilla
        /// generation. An unknown GUID throws, and the message lists every installed generator key.
        /// </summary>
        static (RegisteredGenerator, ISettings)? ResolveRequest(CommandLineOptions options)
        {
            if (options.worldgenGuid == null)
                return null;

            if (!Registry.FindByGuid(options.worldgenGuid, out var generator))
            {
                var known = string.Join(", ", Registry.Generators.Keys);
                throw new ServerStartupException(
                    $"Unknown worldgen '{options.worldgenGuid}' in {options.origin}, installed: [{known}]");
            }

            return (generator, ParseSettings(generator, options));
        }

        /// <summary>
        /// A generator with no settings handler accepts no settings string at all. A handler with
        /// no settings argument gets its DefaultSettings. Otherwise the string is parsed and then
        /// checked by WorldPayload.CheckSettings before it is returned.
        /// </summary>
        static ISettings ParseSettings(RegisteredGenerator generator, CommandLineOptions options)
        {
            var settingsArg = options.settings;
            var guid = generator.Guid;
            var handler = generator.SettingsHandler;

            if (handler == null)
            {
                if (settingsArg != null)
                    throw new ServerStartupException(
                        $"Worldgen '{guid}' takes no settings, but {options.origin} give some");
                return null;
            }

            if (settingsArg == null)
                return handler.DefaultSettings;

            try
            {
                var parsed = handler.BuildSettingsFromCommandLine(settingsArg);
                WorldPayload.CheckSettings(parsed);
                return parsed;
            }
            catch (SettingsException exception)
            {
                // A SettingsException counts as bad user input, so the handler's usage text is
                // appended to the message.
                throw new ServerStartupException(
                    $"Invalid settings '{settingsArg}' in {options.origin} for worldgen '{guid}': {exception.Message}\n" +
                    handler.CommandLineUsage);
            }
            catch (Exception exception)
            {
                // Any other exception is the generator's own failure, so the full exception, not
                // only its message, is reported.
                throw new ServerStartupException(
                    $"Worldgen '{guid}' failed to parse settings '{settingsArg}' in {options.origin}: {exception}");
            }
        }

        /// <summary>
        /// Runs inside GetCreateWorld with the world object that method just built. If a save of
        /// that name exists and is not deleted, reaching creation is treated as a failed load, and
        /// throwing stops the existing world from being replaced.
        /// </summary>
        internal static void PrepareCreatedWorld(World world)
        {
            if (SaveSystem.TryGetSaveByName(world.m_name, SaveDataType.World, out var save) && !save.IsDeleted)
            {
                throw new ServerStartupException(
                    $"World '{world.m_name}' exists but could not be loaded, refusing to replace it with a new one");
            }

            // With no worldgen requested, the world keeps its default generator.
            if (ResolveRequest(ReadRequest()) is not (var generator, var settings))
                return;

            // Freshly created worlds always get WorldhallaSettings.Default, whatever the command
            // line held.
            world.SetGenerator(new CompatibleGeneratorBinding(generator, WorldhallaSettings.Default, settings));
            Logger.LogInfo($"Creating world '{world.m_name}' with worldgen '{generator.Guid}'");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ParseServerArguments))]
        static void ParseServerArgumentsPrefix()
        {
            Registry.DiscoverGenerators();
            // The result is discarded: this call only makes resolve errors throw here, where the
            // finalizer below can catch them.
            ResolveRequest(ReadRequest());
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ParseServerArguments))]
        static Exception ParseServerArgumentsFinalizer(Exception __exception, ref bool __result)
        {
            if (__exception is not ServerStartupException)
                return __exception;

            Logger.LogError(__exception.Message);
            Application.Quit();

            __result = false;
            return null;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(World), nameof(World.GetCreateWorld))]
        static void GetCreateWorldPrefix(string name)
        {
            var options = ParseCommandLine();
            if (options.worldgenGuid == null)
                return;

            if (SaveSystem.TryGetSaveByName(name, SaveDataType.World, out var save) && !save.IsDeleted)
                Logger.LogWarning($"World '{name}' already exists and keeps the worldgen it was created with, '-wh' options are ignored");
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(World), nameof(World.GetCreateWorld))]
        internal static IEnumerable<CodeInstruction> TranspileGetCreateWorld(
            IEnumerable<CodeInstruction> instructions)
        {
            var matcher = new CodeMatcher(instructions)
                .AdvanceToAfterNewWorldStore(out var loadWorld);

            return matcher
                .InsertAndAdvance(loadWorld)
                .InsertAndAdvance(CodeInstruction.Call(
                    typeof(ServerStartupPatch),
                    nameof(PrepareCreatedWorld)))
                .InstructionEnumeration();
        }
    }
}
