/*
 * Builds a ping request package and exposes ZRpc.ReceivePing as a static method through a Harmony
 * reverse patch.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace Worldhalla.Plugin.Core.Patches;

[HarmonyPatch(typeof(ZRpc))]
public static class ZRpcPatch
{
    public static ZPackage PingRequest()
    {
        var request = new ZPackage();
        request.Write(true);
        // Rewinds after writing so the receiver reads the bool from the start.
        request.SetPos(0);
        return request;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [HarmonyReversePatch]
    [HarmonyPatch("ReceivePing")]
    public static void AnswerPing(ZRpc rpc, ZPackage request)
        => throw new System.InvalidOperationException("Replaced by Harmony");
}
