/*
 * Builds private copies of several WorldGenerator methods by reverse-patching each stub in Patches
 * from the method of the same name, with Rewrite as the transpiler, so their UnityEngine.Random
 * calls draw from a Xorshift128 instead. Copies pairs each original with its stub. It chooses what
 * gets patched and also redirects calls between copied methods so a copy never calls back into the
 * live original. A copy gets its generator either by seeding one with InitState or from a
 * Xorshift128 parameter, and hands it to any copy it calls that takes one. Initialize must run
 * before Apply, since until then every stub still has its throwing body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace Worldhalla.Plugin.UI.Preview.Vanilla;

/// Copies of vanilla's river and stream placement that the preview can run on its own. Their use of
/// UnityEngine.Random is rewritten onto a Xorshift128, so running them leaves the game's shared random state alone.
public static class VanillaRiverPlacement
{
    public static void Initialize()
    {
        var rewrite = AccessTools.Method(typeof(VanillaRiverPlacement), nameof(Rewrite));
        foreach (var (original, copy) in Copies)
        {
            // Original copies the method's body without the transpilers of other patches applied
            // to it, and Rewrite then runs on that body.
            Harmony.ReversePatch(original, new HarmonyMethod(copy) { reversePatchType = HarmonyReversePatchType.Original }, rewrite);
        }
    }

    public static void Apply(WorldGenerator worldGenerator) => Patches.Pregenerate(worldGenerator);

    // Rewrites a copy so it draws from a Xorshift128 instead of UnityEngine.Random:
    //   Random.state saved and restored around a pass: the save goes, the restore drops the saved value.
    //   Random.InitState(seed): constructs a Xorshift128 from the seed into a new local.
    //   Random.Range(...): calls Range on that generator, or on the one passed in as an argument.
    //   calls to other copied methods: call the copy, handing the generator on when it takes one.
    // Anything else on UnityEngine.Random throws.
    internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase copy)
    {
        // Harmony hands a reverse patch's transpiler the original method: its stub is the copy.
        var stub = copy is MethodInfo original && Copies.TryGetValue(original, out var found) ? found : copy;
        (OpCode opcode, object operand)? random = RandomArgument(stub) is { } index ? (OpCodes.Ldarg_S, (byte)index) : null;
        var savingState = false;

        foreach (var instruction in instructions)
        {
            // get_state pushed the saved state and the next stloc pops it. Turning both into nops
            // keeps the stack balanced.
            if (savingState)
            {
                if (!instruction.IsStloc())
                    throw Unsupported(copy, "doesn't keep the saved random state in a local");
                savingState = false;
                yield return Become(instruction, OpCodes.Nop);
                continue;
            }

            if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(UnityEngine.Random))
            {
                switch (method.Name)
                {
                    case "get_state":
                        savingState = true;
                        yield return Become(instruction, OpCodes.Nop);
                        break;
                    case "set_state":
                        // The instruction that loaded the saved state still runs, so Pop discards
                        // that value instead of assigning it.
                        yield return Become(instruction, OpCodes.Pop);
                        break;
                    case "InitState":
                        // A copy can hold only one generator, so a second seeding, or seeding
                        // inside a copy that already receives one, is rejected.
                        if (random.HasValue)
                            throw Unsupported(copy, "seeds a random generator while another is in use");
                        var local = generator.DeclareLocal(typeof(Xorshift128));
                        random = (OpCodes.Ldloc, local);
                        // The int seed already on the stack becomes the constructor's argument.
                        yield return Become(instruction, OpCodes.Newobj, AccessTools.Constructor(typeof(Xorshift128), new[] { typeof(int) }));
                        yield return new CodeInstruction(OpCodes.Stloc, local);
                        break;
                    case "Range":
                        yield return LoadRandom(instruction);
                        // At this point the stack holds min, max and then the generator, which
                        // matches the private Range(min, max, random) overloads. The return type
                        // picks the int or the float overload.
                        yield return Become(instruction, OpCodes.Call, method.ReturnType == typeof(int) ? IntRange : FloatRange);
                        break;
                    default:
                        throw Unsupported(copy, "uses UnityEngine.Random." + method.Name);
                }
            }
            else if (instruction.operand is MethodInfo called && Copies.TryGetValue(called, out var replacement))
            {
                // The original instance call already has the WorldGenerator and the arguments on
                // the stack, which lines up with a stub's explicit first parameter. Pushing the
                // generator last works only because every stub declares Xorshift128 as its final
                // parameter.
                if (RandomArgument(replacement).HasValue)
                    yield return LoadRandom(instruction);
                yield return Become(instruction, OpCodes.Call, replacement);
            }
            else
            {
                yield return instruction;
            }
        }

        // Labels move from the call onto the load so that a branch aimed at the call still pushes
        // the generator first.
        CodeInstruction LoadRandom(CodeInstruction call)
        {
            if (random is not { } load)
                throw Unsupported(copy, "draws a random number without seeding first");
            return new CodeInstruction(load.opcode, load.operand).MoveLabelsFrom(call);
        }
    }

    /// <summary>
    /// Changes the instruction in place, so any labels and exception blocks attached to it stay
    /// attached.
    /// </summary>
    private static CodeInstruction Become(CodeInstruction instruction, OpCode opcode, object operand = null)
    {
        instruction.opcode = opcode;
        instruction.operand = operand;
        return instruction;
    }

    /// <summary>
    /// Returns the index of the first Xorshift128 parameter, or null if the method has none.
    /// </summary>
    private static int? RandomArgument(MethodBase method)
    {
        var index = Array.FindIndex(method.GetParameters(), parameter => parameter.ParameterType == typeof(Xorshift128));
        return index >= 0 ? index : null;
    }

    private static Exception Unsupported(MethodBase copy, string what) =>
        new InvalidOperationException($"{copy.Name} {what}, which the preview can't reproduce");

    private static float Range(float min, float max, Xorshift128 random) => random.Range(min, max);

    private static int Range(int min, int max, Xorshift128 random) => random.Range(min, max);

    /// <summary>
    /// Built when the class is first used. Every public static method declared in Patches must
    /// share its name with a WorldGenerator method, because the lookup is by name alone.
    /// </summary>
    internal static readonly Dictionary<MethodInfo, MethodInfo> Copies = typeof(Patches)
        .GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
        .ToDictionary(copy => AccessTools.Method(typeof(WorldGenerator), copy.Name));

    /// <summary>
    /// The delegate type selects which Range overload's MethodInfo is captured.
    /// </summary>
    private static readonly MethodInfo FloatRange = new Func<float, float, Xorshift128, float>(Range).Method;
    private static readonly MethodInfo IntRange = new Func<int, int, Xorshift128, int>(Range).Method;

    private static class Patches
    {
        /// <summary>
        /// NoInlining keeps callers from inlining the throwing body, so the patched body is the one
        /// that runs. The throw is reached only if Initialize never ran.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), UsedImplicitly]
        public static void Pregenerate(WorldGenerator instance) => throw new InvalidOperationException();

        /// <summary>
        /// Takes no generator, so its copy has to seed one through InitState before it draws any
        /// value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), UsedImplicitly]
        public static List<WorldGenerator.River> PlaceRivers(WorldGenerator instance) => throw new InvalidOperationException();

        [MethodImpl(MethodImplOptions.NoInlining), UsedImplicitly]
        public static List<WorldGenerator.River> PlaceStreams(WorldGenerator instance, bool isDN) => throw new InvalidOperationException();

        [MethodImpl(MethodImplOptions.NoInlining), UsedImplicitly]
        public static bool FindStreamStartPoint(
            WorldGenerator instance,
            int iterations,
            float minHeight,
            float maxHeight,
            out Vector2 p,
            out float starth,
            bool riverPreGen,
            Xorshift128 random
        ) => throw new InvalidOperationException();

        [MethodImpl(MethodImplOptions.NoInlining), UsedImplicitly]
        public static bool FindStreamEndPoint(
            WorldGenerator instance,
            int iterations,
            float minHeight,
            float maxHeight,
            Vector2 start,
            float minLength,
            float maxLength,
            out Vector2 end,
            bool riverPreGen,
            Xorshift128 random
        ) => throw new InvalidOperationException();

        [MethodImpl(MethodImplOptions.NoInlining), UsedImplicitly]
        public static int FindRandomRiverEnd(
            WorldGenerator instance,
            List<WorldGenerator.River> rivers,
            List<Vector2> points,
            Vector2 p,
            float maxDistance,
            float heightLimit,
            float checkStep,
            Xorshift128 random
        ) => throw new InvalidOperationException();

        [MethodImpl(MethodImplOptions.NoInlining), UsedImplicitly]
        public static void RenderRivers(
            WorldGenerator instance,
            List<WorldGenerator.River> rivers,
            WorldGenerator.RiverAdd addRule,
            Xorshift128 random
        ) => throw new InvalidOperationException();
    }
}
