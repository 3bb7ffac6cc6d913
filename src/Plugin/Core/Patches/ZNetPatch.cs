/*
 * Adds a plugin and generator version check to the game's ZNet peer handshake through Harmony
 * prefixes and a transpiler on RPC_PeerInfo. State is kept per connection in two weak tables keyed
 * by ZRpc: ClientInfos holds what each client reported, and ServerWorlds holds the world package a
 * client received. refusalMessage is a single static string for the local client. A missing table
 * entry means the RPC did not arrive before RPC_PeerInfo ran, and it is read as a peer without
 * Worldhalla or a world without custom worldgen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Worldhalla.API.Settings;
using Worldhalla.Plugin.Core.Extensions;
using Worldhalla.Plugin.Localization;

namespace Worldhalla.Plugin.Core.Patches;

/// <summary>
/// Handshake for worlds created with custom worldgen:
/// 1. Client -> Server: <see cref="CLIENT_INFO_RPC"/> with the plugin version and the GUID -> version
///    pairs of the local registry, sent on the client handshake.
/// 2. Server -> Client: <see cref="WORLD_RPC"/> with the plugin version and the world payload, sent
///    before the server's peer info.
/// 3. Server: on peer info, a peer that does not run Worldhalla or whose plugin or generator versions
///    do not match is refused; when the peer runs Worldhalla the reason is sent with <see cref="REFUSED_RPC"/>.
/// 4. Client: on peer info, the announced world is looked up in the local registry and applied; on
///    failure the client disconnects and keeps a message for the main menu.
/// </summary>
[HarmonyPatch(typeof(ZNet))]
public static class ZNetPatch
{
    private const string CLIENT_INFO_RPC = "WorldhallaClientInfo";
    private const string WORLD_RPC = "WorldhallaWorld";
    private const string REFUSED_RPC = "WorldhallaRefused";

    /// <summary>
    /// Only refusal text kept for the menu; cleared on each new client connection, set by
    /// RPC_WorldhallaRefused or RefuseWorld, and cleared again by TakeRefusalMessage.
    /// </summary>
    private static string refusalMessage;

    /// <summary>
    /// Runs before the game's own connection setup and registers the custom RPCs on the peer: the
    /// server gets only the client-info handler, while a client gets the world and refusal handlers
    /// and drops any message left from an earlier attempt.
    /// </summary>
    [HarmonyPriority(Priority.VeryHigh)]
    [HarmonyPrefix]
    [HarmonyPatch("OnNewConnection")]
    static void OnNewConnection(ZNet __instance, ZNetPeer peer)
    {
        if (__instance.IsServer())
            peer.m_rpc.Register<ZPackage>(CLIENT_INFO_RPC, RPC_ReceiveClientInfo);
        else
        {
            refusalMessage = null;
            peer.m_rpc.Register<ZPackage>(WORLD_RPC, RPC_WorldhallaWorld);
            peer.m_rpc.Register<ZPackage>(REFUSED_RPC, RPC_WorldhallaRefused);
        }
    }

    [HarmonyPriority(Priority.VeryHigh)]
    [HarmonyPrefix]
    [HarmonyPatch("RPC_ClientHandshake")]
    static void RPC_ClientHandshake(ZRpc rpc)
    {
        // Layout: plugin version, generator count, then one guid and version string pair per
        // registered generator; RPC_ReceiveClientInfo reads it in that order.
        var package = new ZPackage();
        package.Write(PluginInfo.PLUGIN_VERSION);
        package.Write(Registry.Generators.Count);
        foreach (var (guid, generator) in Registry.Generators)
        {
            package.Write(guid);
            package.Write(generator.Version);
        }
        rpc.Invoke(CLIENT_INFO_RPC, package);
    }

    class WorldhallaClientInfo
    {
        public string pluginVersion = "";
        public readonly Dictionary<string, string> generatorVersions = new Dictionary<string, string>();
    }

    /// <summary>
    /// Client reports keyed by connection; weak keys let an entry go once its ZRpc is collected.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ZRpc, WorldhallaClientInfo>
        ClientInfos = new System.Runtime.CompilerServices.ConditionalWeakTable<ZRpc, WorldhallaClientInfo>();

    /// <summary>
    /// Parsed once; only its Major and Minor parts take part in compatibility checks.
    /// </summary>
    static readonly System.Version LocalVersion = new System.Version(PluginInfo.PLUGIN_VERSION);

    static void RPC_ReceiveClientInfo(ZRpc rpc, ZPackage package)
    {
        var info = new WorldhallaClientInfo { pluginVersion = package.ReadString() };
        // When the reported plugin version is incompatible, the rest is not read because its
        // layout may differ; the generator map stays empty and FindRefusal refuses on the version
        // first.
        if (IsCompatible(info.pluginVersion))
        {
            var count = package.ReadInt();
            for (var i = 0; i < count; i++)
                info.generatorVersions[package.ReadString()] = package.ReadString();
        }
        // A second report on the same connection replaces the first.
        ClientInfos.AddOrUpdate(rpc, info);
    }

    /// <summary>Major.Minor equality between the given version string and the local plugin.</summary>
    static bool IsCompatible(string remoteVersion)
    {
        // E.g. local 1.4.0 accepts 1.4.7 but not 1.5.0; a string that fails to parse is
        // incompatible.
        return System.Version.TryParse(remoteVersion, out var remote)
            && remote.Major == LocalVersion.Major
            && remote.Minor == LocalVersion.Minor;
    }

    /// <summary>
    /// Sent to the client as its int value in SendRefusal and cast back in RPC_WorldhallaRefused,
    /// so both sides must agree on the member order.
    /// </summary>
    enum Refusal
    {
        WorldhallaVersion,
        GeneratorMissing,
        GeneratorVersion,
    }

    /// <summary>
    /// Checks plugin version, then generator presence, then exact string equality of the generator
    /// version, so 1.0 and 1.0.0 count as different; null means accepted.
    /// </summary>
    static Refusal? FindRefusal(WorldhallaClientInfo info, string guid, RegisteredGenerator generator)
    {
        if (!IsCompatible(info.pluginVersion))
            return Refusal.WorldhallaVersion;

        if (!info.generatorVersions.TryGetValue(guid, out var version))
            return Refusal.GeneratorMissing;

        return version == generator.Version ? (Refusal?)null : Refusal.GeneratorVersion;
    }

    /// <summary>
    /// Server-side gate on the game's peer-info handling, where returning false skips the original
    /// method. Worlds without a CompatibleGeneratorBinding, and every client-side call, go straight
    /// to the original.
    /// </summary>
    [HarmonyPriority(Priority.VeryHigh)]
    [HarmonyPrefix]
    [HarmonyPatch("RPC_PeerInfo")]
    static bool RPC_PeerInfo(ZNet __instance, ZRpc rpc)
    {
        var world = ZNet.World;
        if (!__instance.IsServer()
            || world.GetGenerator() is not CompatibleGeneratorBinding generatorBinding)
            return true;

        var guid = generatorBinding.Guid;
        var generator = generatorBinding.Generator;
        var peer = rpc.GetSocket().GetEndPointString();
        var verdict = $"Refusing peer {peer}: world '{world.m_name}' is created with '{guid}' {generator.Version}";

        // No entry means no CLIENT_INFO_RPC arrived on this connection before peer info, so the
        // peer gets only the game's version error and no REFUSED_RPC.
        if (!ClientInfos.TryGetValue(rpc, out var info))
        {
            Logger.LogWarning($"{verdict} and the peer does not run Worldhalla");
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
            return false;
        }

        if (FindRefusal(info, guid, generator) is Refusal refusal)
        {
            // The default arm is GeneratorVersion, reached only after TryGetValue found the guid,
            // so the indexer lookup succeeds.
            var reason = refusal switch
            {
                Refusal.WorldhallaVersion => $"runs Worldhalla {info.pluginVersion}, local is {LocalVersion}",
                Refusal.GeneratorMissing => "does not have it installed",
                _ => $"has version {info.generatorVersions[guid]}",
            };
            Logger.LogWarning($"{verdict} and the peer {reason}");
            // The reason goes out before the game's Error call on the same connection.
            SendRefusal(rpc, refusal, guid, generator);
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
            return false;
        }

        Logger.LogInfo($"Peer {peer} runs Worldhalla {info.pluginVersion}");
        return true;
    }

    static void SendRefusal(ZRpc rpc, Refusal refusal, string guid, RegisteredGenerator generator)
    {
        // Layout: plugin version, refusal as int, guid, generator name and version; the reader
        // stops after the first string when the plugin versions are incompatible.
        var package = new ZPackage();
        package.Write(PluginInfo.PLUGIN_VERSION);
        package.Write((int)refusal);
        package.Write(guid);
        package.Write(generator.Name);
        package.Write(generator.Version);
        rpc.Invoke(REFUSED_RPC, package);
    }

    static void RPC_WorldhallaRefused(ZRpc rpc, ZPackage package)
    {
        var serverVersion = package.ReadString();
        // A server on an incompatible Worldhalla version may use a different layout, so nothing
        // past its version string is read.
        if (!IsCompatible(serverVersion))
        {
            refusalMessage = WorldhallaVersionMessage(serverVersion);
            return;
        }

        var refusal = (Refusal)package.ReadInt();
        var guid = package.ReadString();
        var generatorName = package.ReadString();
        var generatorVersion = package.ReadString();

        // For GeneratorVersion, the local registry's version is added when this client has the
        // guid; an int outside the enum falls to the Worldhalla version message.
        refusalMessage = refusal switch
        {
            Refusal.GeneratorMissing =>
                Translations.Get("$wh_refused_generator_missing", generatorName, generatorVersion),
            Refusal.GeneratorVersion when Registry.FindByGuid(guid, out var local) =>
                Translations.Get("$wh_refused_generator_version_local", generatorName, generatorVersion, local.Version),
            Refusal.GeneratorVersion =>
                Translations.Get("$wh_refused_generator_version", generatorName, generatorVersion),
            _ => WorldhallaVersionMessage(serverVersion)
        };
    }

    static string WorldhallaVersionMessage(string serverVersion) =>
        Translations.Get("$wh_refused_worldhalla_version", serverVersion, LocalVersion.ToString());

    /// <summary>Returns and clears the reason the last joined world was refused, if any.</summary>
    public static string TakeRefusalMessage()
    {
        // Reading clears the field, so each refusal is returned at most once.
        var message = refusalMessage;
        refusalMessage = null;
        return message;
    }

    [HarmonyPriority(Priority.VeryHigh)]
    [HarmonyPrefix]
    [HarmonyPatch("SendPeerInfo")]
    static void SendPeerInfo(ZNet __instance, ZRpc rpc)
    {
        // Only a server hosting a custom-worldgen world sends WORLD_RPC, so the client's
        // ApplyServerWorld treats its absence as vanilla generation.
        if (!__instance.IsServer() || ZNet.World.GetGenerator() is not CompatibleGeneratorBinding generatorBinding)
            return;

        var package = new ZPackage();
        package.Write(PluginInfo.PLUGIN_VERSION);
        WorldPayload.Of(generatorBinding).Write(package);
        rpc.Invoke(WORLD_RPC, package);
    }

    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ZRpc, ZPackage>
        ServerWorlds = new System.Runtime.CompilerServices.ConditionalWeakTable<ZRpc, ZPackage>();

    static void RPC_WorldhallaWorld(ZRpc rpc, ZPackage package)
    {
        // Kept unread until the client's RPC_PeerInfo reaches ApplyServerWorld, which reads it
        // then.
        ServerWorlds.AddOrUpdate(rpc, package);
    }

    /// <summary>
    /// Applies the world the server announced in <see cref="WORLD_RPC"/> or refuses the
    /// connection. Returns <c>false</c> when the connection was refused, in which case the
    /// rest of the peer info handling must be skipped.
    /// </summary>
    static bool ApplyServerWorld(ZRpc rpc)
    {
        var world = ZNet.World;
        // This is also the path when the server runs no Worldhalla at all.
        if (!ServerWorlds.TryGetValue(rpc, out var package))
        {
            Logger.LogInfo("Server world does not use custom worldgen, deferring to vanilla generation");
            return true;
        }

        // Reads in the order SendPeerInfo wrote: plugin version, then the payload.
        var serverVersion = package.ReadString();
        if (!IsCompatible(serverVersion))
            return RefuseWorld(rpc, $"Server runs Worldhalla {serverVersion}, local is {LocalVersion}", WorldhallaVersionMessage(serverVersion));

        WorldPayload payload;
        // Only SettingsException becomes a refusal here; any other exception from
        // WorldPayload.Read propagates out of RPC_PeerInfo.
        try { payload = WorldPayload.Read(package); }
        catch (SettingsException exception)
        {
            return RefuseWorld(rpc, $"Server world data unreadable: {exception.Message}", Translations.Get("$wh_refused_world_unreadable", exception.Message));
        }

        var guid = payload.Guid;
        if (!Registry.FindByGuid(guid, out var generator))
            return RefuseWorld(rpc, $"Unknown custom worldgen '{guid}'", Translations.Get("$wh_refused_generator_unknown", guid));

        Logger.LogInfo($"Joining world '{world.m_name}' created with '{guid}'");

        WorldhallaSettings worldSettings;
        try { worldSettings = WorldhallaSettings.Load(payload.WorldhallaSettings); }
        catch (SettingsException exception) { return RefuseWorld(rpc, $"World's Worldhalla settings rejected: {exception.Message}", Translations.Get("$wh_refused_world_settings_rejected", exception.Message)); }

        Worldhalla.API.Settings.ISettings settings;
        // LoadSettings is the registered generator's own code, so besides SettingsException any
        // exception is caught and turned into a refusal with its own message.
        try { settings = generator.LoadSettings(payload.GeneratorSettings); }
        catch (SettingsException exception) { return RefuseWorld(rpc, $"World settings rejected by '{guid}': {exception.Message}", Translations.Get("$wh_refused_settings_rejected", generator.Name, exception.Message)); }
        catch (Exception exception) { return RefuseWorld(rpc, $"'{guid}' failed to load the world settings: {exception}", Translations.Get("$wh_refused_settings_failed", generator.Name)); }

        // The transpiler places this call after the world gen version read and before
        // WorldGenerator.Initialize, so the binding is on ZNet.World when initialization runs.
        world.SetGenerator(new CompatibleGeneratorBinding(generator, worldSettings, settings));
        return true;
    }

    /// <summary>
    /// Refuses the connection when the world uses custom worldgen but the world generator has
    /// no state after its initialization. Returns <c>false</c> when the connection was refused.
    /// </summary>
    static bool RefuseUngeneratedWorld(ZRpc rpc)
    {
        // Passes vanilla worlds and worlds whose generator got state; a null
        // WorldGenerator.instance also yields no state and so a refusal.
        if (ZNet.World.GetGenerator() is not CompatibleGeneratorBinding generatorBinding
            || WorldGenerator.instance.GetState() is not null)
            return true;

        return RefuseWorld(rpc, $"'{generatorBinding.Guid}' failed to generate the world", Translations.Get("$wh_generation_failed", generatorBinding.Generator.Name));
    }

    /// <summary>
    /// Always returns false, which makes the code inserted into RPC_PeerInfo return early; the
    /// error status is set before the Disconnect call.
    /// </summary>
    static bool RefuseWorld(ZRpc rpc, string reason, string message)
    {
        Logger.LogError($"Refusing to join server world: {reason}");
        refusalMessage = message;
        ZNet.SetExternalError(ZNet.ConnectionStatus.ErrorVersion);
        rpc.Invoke("Disconnect");
        return false;
    }

    /// <summary>
    /// Calls <see cref="ApplyServerWorld"/> right after the world gen version read and
    /// <see cref="RefuseUngeneratedWorld"/> right after the world generator initialization;
    /// each returns from the method when the connection was refused.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch("RPC_PeerInfo")]
    internal static IEnumerable<CodeInstruction> TranspileRpcPeerInfo(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        // Each insertion follows one pattern. A label is created on the instruction after the
        // match, ldarg.1 pushes the rpc argument and the helper is called. brtrue then jumps to
        // the label and resumes the original code, and otherwise ret ends RPC_PeerInfo.
        // InsertAndAdvance puts the new code before the labelled instruction, so the label stays
        // on the original one.
        return new CodeMatcher(instructions, generator)
            .AdvanceToAfterWorldGenVersionRead()
            .CreateLabel(out var continuePeerInfo)
            .InsertAndAdvance(new CodeInstruction(OpCodes.Ldarg_1))
            .InsertAndAdvance(CodeInstruction.Call(typeof(ZNetPatch), nameof(ApplyServerWorld)))
            .InsertAndAdvance(new CodeInstruction(OpCodes.Brtrue_S, continuePeerInfo))
            .InsertAndAdvance(new CodeInstruction(OpCodes.Ret))
            .AdvanceToAfterWorldGeneratorInitialize()
            .CreateLabel(out var continueConnection)
            .InsertAndAdvance(new CodeInstruction(OpCodes.Ldarg_1))
            .InsertAndAdvance(CodeInstruction.Call(typeof(ZNetPatch), nameof(RefuseUngeneratedWorld)))
            .InsertAndAdvance(new CodeInstruction(OpCodes.Brtrue_S, continueConnection))
            .InsertAndAdvance(new CodeInstruction(OpCodes.Ret))
            .InstructionEnumeration();
    }
}
