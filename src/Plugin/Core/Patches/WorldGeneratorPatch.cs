/*
 * Replaces vanilla world pregeneration and terrain queries for worlds bound to a
 * CompatibleGeneratorBinding. Pregenerate runs the generator as a task, keeps connected peers
 * answered while waiting, and stores the resulting state on the WorldGenerator. On a server, a
 * generation failure records a translated message and sets the load error flag. Each query prefix
 * checks that stored state, or its Geography: it answers from the state and returns false to skip
 * vanilla code, or returns true to let vanilla run when the state or geography is absent.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Worldhalla.API.World;
using Worldhalla.Plugin.Core.Extensions;
using Worldhalla.Plugin.Localization;

namespace Worldhalla.Plugin.Core.Patches
{
    [HarmonyPatch(typeof(WorldGenerator))]
    public static class WorldGeneratorPatch
    {
        /// <summary>
        /// The wait is split into slices of this many milliseconds, so pings can be answered
        /// between slices.
        /// </summary>
        const int KEEPALIVE_INTERVAL_MS = 1000;

        /// <summary>
        /// Set by FailWorldLoad and cleared by TakeFailureMessage; null means no failure is
        /// pending.
        /// </summary>
        static string failureMessage;

        [HarmonyPrefix]
        [HarmonyPatch(nameof(WorldGenerator.Pregenerate))]
        static bool Pregenerate(WorldGenerator __instance)
        {
            var world = __instance.m_world;
            // Menu worlds and worlds without a compatible binding go through vanilla Pregenerate.
            if (world.m_menu || world.GetGenerator() is not CompatibleGeneratorBinding generator)
                return true;

            try
            {
                // SetState runs only when Generate returns. After an exception no new state is
                // stored by this call.
                __instance.SetState(Generate(world, generator));
            }
            catch (Exception exception)
            {
                Logger.LogError($"'{generator.Guid}' failed to generate world '{world.m_name}': {exception}");

                // Only a server flags the world load as failed; elsewhere the error is just
                // logged.
                if (ZNet.instance.IsServer())
                {
                    FailWorldLoad(generator);
                }
            }

            // Returns false on success and on failure alike, so vanilla Pregenerate never runs for
            // bound worlds.
            return false;
        }

        static WorldStateWrapper Generate(World world, CompatibleGeneratorBinding generator)
        {
            if (world.m_seed == 0)
                Logger.LogWarning($"World '{world.m_name}' has seed 0, this is probably an error");

            var task = WorldGenerationTask.Start(generator.Generator, world.m_seed, generator.GeneratorSettings);

            var keepAlive = true;
            // Each 1000 ms timeout triggers one round of ping replies. After the first failed
            // round, keepAlive stays false and the loop only waits.
            while (!task.Wait(KEEPALIVE_INTERVAL_MS))
            {
                if (keepAlive)
                    keepAlive = SendPingReplies();
            }

            // Reached only once the task has finished; this final Wait returns the generated
            // state.
            return task.Wait();
        }

        /// <summary>
        /// The message names the generator and is translated from the key. A dedicated server quits
        /// here, while other hosts keep running with m_loadError set.
        /// </summary>
        static void FailWorldLoad(CompatibleGeneratorBinding generator)
        {
            failureMessage = Translations.Get("$wh_generation_failed", generator.Generator.Name);
            ZNet.m_loadError = true;

            if (ZNet.instance.IsDedicated())
                Application.Quit();
        }

        /// <summary>
        /// Read-and-clear, so a second call returns null until another failure is recorded.
        /// </summary>
        public static string TakeFailureMessage()
        {
            var message = failureMessage;
            failureMessage = null;
            return message;
        }

        /// <summary>
        /// Returns true when no ZNet instance exists yet, so replies are tried again on the next
        /// interval. An exception returns false, which ends keep-alive for this generation. Peers
        /// whose RPC is not connected are skipped.
        /// </summary>
        static bool SendPingReplies()
        {
            if (ZNet.instance == null)
                return true;

            try
            {
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    if (peer.m_rpc.IsConnected())
                        ZRpcPatch.AnswerPing(peer.m_rpc, ZRpcPatch.PingRequest());
                }
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogWarning($"Stopped keeping the connection alive during world generation: {exception}");
                return false;
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(WorldGenerator.GetBiomeHeight))]
        static bool GetBiomeHeight(
            WorldGenerator __instance, Heightmap.Biome biome, float wx, float wy, out Color mask, ref float __result)
        {
            // The out parameter must be assigned even when vanilla runs instead.
            mask = Color.black;
            if (__instance.GetState() is not { } state)
                return true;

            __result = state.GetHeight(biome, wx, wy, out mask);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(WorldGenerator.GetHeight), typeof(float), typeof(float))]
        static bool GetHeight(WorldGenerator __instance, float wx, float wy, ref float __result)
        {
            // Only states with BiomeBlending take this path. GetBiomeHeight with Biome.None is
            // itself patched above, so the call ends in state.GetHeight(None, wx, wy, out mask).
            if (__instance.GetState() is not { BiomeBlending: true })
                return true;

            __result = __instance.GetBiomeHeight(Heightmap.Biome.None, wx, wy, out _, false, true);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(WorldGenerator.GetHeight), new[] { typeof(float), typeof(float), typeof(Color) },
            new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out })]
        static bool GetHeightWithMask(
            WorldGenerator __instance, float wx, float wy, out Color mask, ref float __result)
        {
            mask = Color.black;
            // Same routing as the overload above, with the blend mask passed back to the caller.
            if (__instance.GetState() is not { BiomeBlending: true })
                return true;

            __result = __instance.GetBiomeHeight(Heightmap.Biome.None, wx, wy, out mask, false, true);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(WorldGenerator.GetBiome), typeof(float), typeof(float), typeof(float), typeof(bool))]
        static bool GetBiome(WorldGenerator __instance, float wx, float wy, ref Heightmap.Biome __result)
        {
            if (__instance.GetState() is not { } state)
                return true;

            __result = state.GetBiome(wx, wy);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(WorldGenerator.GetForestFactor))]
        static bool GetForestFactor(ref Vector3 pos, ref float __result)
        {
            // A static target, so the state is read from WorldGenerator.instance rather than from
            // an instance argument.
            if (WorldGenerator.instance.GetState() is not { } state)
                return true;

            __result = state.GetForestFactor(pos);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(WorldGenerator.IsAshlands))]
        static bool IsAshlands(float x, float y, ref bool __result)
        {
            // A missing state and a state without Geography both fall through to vanilla. The next
            // three prefixes follow the same rule.
            if (WorldGenerator.instance.GetState()?.Geography is not { } geography)
                return true;

            __result = geography.IsAshlands(x, y);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(WorldGenerator.IsDeepnorth))]
        static bool IsDeepnorth(float x, float y, ref bool __result)
        {
            if (WorldGenerator.instance.GetState()?.Geography is not { } geography)
                return true;

            __result = geography.IsDeepNorth(x, y);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(WorldGenerator.GetAshlandsOceanGradient), typeof(float), typeof(float))]
        static bool GetAshlandsOceanGradient(float x, float y, ref float __result)
        {
            if (WorldGenerator.instance.GetState()?.Geography is not { } geography)
                return true;

            __result = geography.GetAshlandsOceanGradient(x, y);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(WorldGenerator.DeepNorthWaveFade))]
        static bool DeepNorthWaveFade(float wx, float wy, ref double __result)
        {
            if (WorldGenerator.instance.GetState()?.Geography is not { } geography)
                return true;

            __result = geography.GetDeepNorthWaveFade(wx, wy);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(WorldGenerator.GetAshlandsHeight))]
        static bool GetAshlandsHeight(
            WorldGenerator __instance, float wx, float wy, out Color mask, ref float __result)
        {
            mask = Color.black;
            if (__instance.GetState() is not { } state)
                return true;

            // Ashlands height uses the same state height lookup with the biome fixed to AshLands.
            __result = state.GetHeight(Heightmap.Biome.AshLands, wx, wy, out mask);
            return false;
        }
    }
}
