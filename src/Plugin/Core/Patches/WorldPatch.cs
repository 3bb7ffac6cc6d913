/*
 * Extends the world metadata written by SaveWorldFWLData with a flags word and a worldgen payload,
 * and reads both back in LoadWorld. On save, WriteHeader runs right after the ZPackage is built,
 * and WriteWorldData runs after the world version is written; both do nothing for worlds without a
 * generator. On load, ReadHeader fills a FormatInfo local that ReadWorldData then uses. A false
 * return from either branches to the method's bad-version return. A missing generator or
 * unreadable settings keeps the world, binds an IncompatibleGeneratorBinding and sets BadVersion.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Worldhalla.API.Settings;
using Worldhalla.Plugin.Core.Extensions;
using System.Reflection.Emit;

namespace Worldhalla.Plugin.Core.Patches
{
    [HarmonyPatch(typeof(World))]
    public static class WorldPatch
    {
        /// <summary>
        /// The high bit marks a modded world, and the low byte holds the format version.
        /// WriteHeader writes the flag alone, 0x80000000, so the version read back is 0x80000000
        /// &amp; 0xFF = 0, which equals FORMAT_VERSION.
        /// </summary>
        const uint CUSTOM_WORLDGEN_FLAG = 0x80000000;
        const uint FORMAT_VERSION_MASK = 0xFF;

        /// <summary>
        /// isModded is false when the flag bit is absent; version is the flags word's low byte.
        /// </summary>
        public struct FormatInfo
        {
            public bool isModded;
            public byte version;

            readonly public bool IsLegacyRiverheim() => version == Plugin.Compat.RiverheimMigration.FORMAT_VERSION;
        }

        /// <summary>
        /// Headers with a higher version are rejected, unless they match the legacy migration
        /// version.
        /// </summary>
        public const byte FORMAT_VERSION = 0;

        internal static void WriteHeader(ZPackage package, World world)
        {
            // Without a generator nothing is written, so the saved bytes keep their vanilla
            // layout.
            if (world.GetGenerator() == null)
                return;

            package.Write(CUSTOM_WORLDGEN_FLAG);
        }

        internal static void WriteWorldData(ZPackage package, World world)
        {
            if (world.GetGenerator() is not { } generator)
                return;

            // The payload is built in its own package and written as one byte array, which
            // ReadWorldData reads back whole with ReadByteArray.
            var buffer = new ZPackage();
            WorldPayload.Of(generator).Write(buffer);

            package.Write(buffer.GetArray());

            // Once a world is saved in the current layout, it no longer counts as legacy.
            if (generator is CompatibleGeneratorBinding compatible)
                compatible.LegacyFormat = false;
        }

        internal static bool ReadHeader(string name, ZPackage package, out FormatInfo formatInfo)
        {
            formatInfo = new FormatInfo
            {
                isModded = true,
                version = FORMAT_VERSION,
            };

            // The position is kept so a vanilla file can be rewound; the following vanilla code
            // then reads this uint as its own data.
            var position = package.GetPos();
            var flags = package.ReadUInt();

            if ((flags & CUSTOM_WORLDGEN_FLAG) == 0)
            {
                package.SetPos(position);
                formatInfo.isModded = false;
                Logger.LogInfo($"World '{name}' seems to be a vanilla world");
                return true;
            }

            formatInfo.version = (byte)(flags & FORMAT_VERSION_MASK);

            // The legacy check must come before the version limit below, or a legacy version above
            // FORMAT_VERSION would be rejected. Legacy files carry a GUID string right after the
            // flags, and only the stable release GUID is accepted.
            if (formatInfo.IsLegacyRiverheim())
            {
                Logger.LogInfo($"World '{name}' is a legacy riverheim world, preparing for migratory read");

                var guid = package.ReadString();
                if (guid != Plugin.Compat.RiverheimMigration.GUID_RELEASE_STABLE)
                {
                    Logger.LogInfo($"Found a legacy world '{name}', but it has incorrect worldgen GUID '{guid}'");
                    return false;
                }

                return true;
            }

            // For example, flags 0x80000001 give version 1, which is above 0 and returns false,
            // unless 1 is the legacy version.
            if (formatInfo.version > FORMAT_VERSION)
            {
                Logger.LogInfo($"World '{name}': unsupported worldhalla format version {formatInfo.version}, current version is {FORMAT_VERSION}");
                return false;
            }

            Logger.LogInfo($"World '{name}': reading as a worldhalla world");

            return true;
        }

        internal static bool ReadWorldData(string name, ZPackage package, World world, in FormatInfo formatInfo)
        {
            // Vanilla worlds have no payload to read.
            if (!formatInfo.isModded)
                return true;

            WorldPayload payload;
            try
            {
                payload = formatInfo.IsLegacyRiverheim()
                    ? Plugin.Compat.RiverheimMigration.ReadStableRelease(package)
                    : WorldPayload.Read(new (package.ReadByteArray()));
            }
            catch (Exception exception)
            {
                // A payload that cannot be read makes the load return through the bad-version
                // path.
                Logger.LogInfo($"Error reading world '{name}': {exception.Message}, skipping");
                return false;
            }

            var guid = payload.Guid;

            if (!Registry.FindByGuid(guid, out var generator))
            {
                Logger.LogInfo($"Missing generator for guid '{guid}', marking world '{name}' unloadable");
                MarkIncompatible(world, payload, Incompatibility.GeneratorMissing);
                // Returns true, so the world still loads as a listed but unloadable world instead
                // of failing outright.
                return true;
            }

            WorldhallaSettings worldhallaSettings;
            try
            {
                worldhallaSettings = WorldhallaSettings.Load(payload.WorldhallaSettings);
            }
            catch (Exception exception)
            {
                Logger.LogInfo($"World '{name}': unreadable Worldhalla settings: {exception.Message}, marking it unloadable");
                MarkIncompatible(world, payload, Incompatibility.WorldhallaSettingsUnreadable);
                return true;
            }

            try
            {
                var binding = new CompatibleGeneratorBinding(generator, worldhallaSettings, generator.LoadSettings(payload.GeneratorSettings));
                // Legacy worlds keep this mark until WriteWorldData clears it on the next save.
                binding.LegacyFormat = formatInfo.IsLegacyRiverheim();

                world.SetGenerator(binding);
            }
            catch (SettingsException exception)
            {
                Logger.LogInfo($"World '{name}': settings rejected by '{guid}': {exception.Message}, marking it unloadable");
                MarkIncompatible(world, payload, Incompatibility.GeneratorSettingsUnreadable);
            }
            catch (Exception exception)
            {
                Logger.LogError($"World '{name}': '{guid}' failed to load its settings, marking it unloadable: {exception}");
                MarkIncompatible(world, payload, Incompatibility.GeneratorSettingsUnreadable);
            }

            return true;
        }

        /// <summary>
        /// Keeps the GUID and both raw settings blobs on the binding, so the saved data stays
        /// attached to the world.
        /// </summary>
        static void MarkIncompatible(World world, WorldPayload payload, Incompatibility reason)
        {
            world.SetGenerator(new IncompatibleGeneratorBinding(
                payload.Guid, reason, payload.WorldhallaSettings, payload.GeneratorSettings));
            world.m_dataError = World.SaveDataError.BadVersion;
        }

        [HarmonyTranspiler]
        [HarmonyPatch(
            nameof(World.SaveWorldFWLData), new[] { typeof(DateTime), typeof(FileWriter) },
            new[] { ArgumentType.Normal, ArgumentType.Out })]
        internal static IEnumerable<CodeInstruction> TranspileWorldSave(
            IEnumerable<CodeInstruction> instructions)
        {
            // SaveWorldFWLData is an instance method, so argument 0 is the World being saved.
            CodeInstruction loadworld = new CodeInstruction(OpCodes.Ldarg_0);

            var matcher = new CodeMatcher(instructions)
                .AdvanceToAfterZPackageConstructor(out var loadPackage);

            // Passes the package and the world to WriteHeader right after construction, then to
            // WriteWorldData right after the version write.
            return matcher
                .InsertAndAdvance(loadPackage)
                .InsertAndAdvance(loadworld)
                .InsertAndAdvance(CodeInstruction.Call(typeof(WorldPatch), nameof(WriteHeader)))
                .AdvanceToAfterWorldVersionWrite()
                .InsertAndAdvance(loadPackage)
                .InsertAndAdvance(loadworld)
                .InsertAndAdvance(CodeInstruction.Call(typeof(WorldPatch), nameof(WriteWorldData)))
                .InstructionEnumeration();
        }

        [HarmonyTranspiler]
        [HarmonyPatch(nameof(World.LoadWorld))]
        internal static IEnumerable<CodeInstruction> TranspileWorldLoad(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            // Loaded by address, so ReadHeader can fill it as its out argument and ReadWorldData
            // can take it as its in argument.
            var formatInfoLocal = generator.DeclareLocal(typeof(FormatInfo));
            var formatLoad = new CodeInstruction(OpCodes.Ldloca, formatInfoLocal);

            var worldNameLocal = generator.DeclareLocal(typeof(string));
            var worldNameLoad = new CodeInstruction(OpCodes.Ldloc, worldNameLocal);

            var matcher = new CodeMatcher(instructions, generator);

            // Captures the branch target for the bad-version return first, then restarts from the
            // top to find where the package is constructed.
            matcher = matcher
                .MatchBadVersionWorldConstructor(out var returnBadVersion)
                .Start()
                .AdvanceToAfterZPackageConstructor(out var loadPackage);

            matcher = matcher
                .InsertAndAdvance(new CodeInstruction(OpCodes.Ldarg_0))
                .InsertAndAdvance(new CodeInstruction(OpCodes.Callvirt, AccessTools.PropertyGetter(typeof(SaveWithBackups), nameof(SaveWithBackups.Name))))
                .InsertAndAdvance(new CodeInstruction(OpCodes.Stloc, worldNameLocal))
                .InsertAndAdvance(worldNameLoad)
                .InsertAndAdvance(loadPackage)
                .InsertAndAdvance(formatLoad)
                .InsertAndAdvance(CodeInstruction.Call(typeof(WorldPatch), nameof(ReadHeader)))
                .InsertAndAdvance(new CodeInstruction(OpCodes.Brfalse_S, returnBadVersion));

            CodeInstruction loadWorld;

            return matcher
                .AdvanceToAfterDefaultWorldConstructor(out loadWorld)
                .InsertAndAdvance(worldNameLoad)
                .InsertAndAdvance(loadPackage)
                .InsertAndAdvance(loadWorld)
                .InsertAndAdvance(formatLoad)
                .InsertAndAdvance(CodeInstruction.Call(typeof(WorldPatch), nameof(ReadWorldData)))
                .InsertAndAdvance(new CodeInstruction(OpCodes.Brfalse_S, returnBadVersion))
                .InstructionEnumeration();
        }
    }
}
