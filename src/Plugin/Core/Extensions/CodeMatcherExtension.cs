/*
 * Harmony CodeMatcher extensions that find fixed IL shapes in game methods so patches can insert
 * calls there. Each Advance method searches forward from the current position and throws
 * InvalidOperationException when the shape is absent. On success it leaves the matcher on the
 * instruction just after the match, so insertions land after it. MatchBadVersionWorldConstructor
 * instead stays on the first matched instruction and labels it. Methods that end on a local store
 * also return the matching local load, so callers can push that same local again.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace Worldhalla.Plugin.Core.Extensions;

public static class CodeMatcherExtension
{
    /// <summary>
    /// Turns a local store into the load of the same local, e.g. Stloc_2 into Ldloc_2, or Stloc_S
    /// into Ldloc_S with the same operand; any other opcode throws.
    /// </summary>
    static CodeInstruction MatchStoreWithLoad(CodeInstruction instruction)
    {
        if (instruction.opcode == OpCodes.Stloc_0) return new CodeInstruction(OpCodes.Ldloc_0);
        if (instruction.opcode == OpCodes.Stloc_1) return new CodeInstruction(OpCodes.Ldloc_1);
        if (instruction.opcode == OpCodes.Stloc_2) return new CodeInstruction(OpCodes.Ldloc_2);
        if (instruction.opcode == OpCodes.Stloc_3) return new CodeInstruction(OpCodes.Ldloc_3);
        if (instruction.opcode == OpCodes.Stloc_S) return new CodeInstruction(OpCodes.Ldloc_S, instruction.operand);
        if (instruction.opcode == OpCodes.Stloc) return new CodeInstruction(OpCodes.Ldloc, instruction.operand);

        throw new InvalidOperationException($"Not a store instruction: {instruction.opcode}");
    }

    public static CodeMatcher AdvanceToAfterZPackageConstructor(this CodeMatcher matcher, out CodeInstruction ld_ZPackage)
    {
        // With useEnd true the matcher rests on the second instruction, the store of the new
        // ZPackage, which MatchStoreWithLoad then mirrors.
        matcher.MatchForward(true,
            new CodeMatch(instruction =>
                instruction.opcode == OpCodes.Newobj
                && ((ConstructorInfo)instruction.operand).DeclaringType == typeof(ZPackage)),
            new CodeMatch(instruction => instruction.IsStloc()));

        if (matcher.IsInvalid)
            throw new InvalidOperationException("Error patching, unable to find zPackage instancing");

        ld_ZPackage = MatchStoreWithLoad(matcher.Instruction);

        // Advance(1) moves past the store, so code inserted here sees the package already
        // assigned.
        return matcher.Advance(1);
    }

    public static CodeMatcher AdvanceToAfterWorldVersionWrite(this CodeMatcher matcher)
    {
        // Picks the first ZPackage.Write call that takes an int; earlier Write calls with other
        // argument types are passed over.
        matcher.MatchForward(true, new CodeMatch(instruction =>
            instruction.opcode == OpCodes.Callvirt
            && ((MethodInfo)instruction.operand).DeclaringType == typeof(ZPackage)
            && ((MethodInfo)instruction.operand).Name == nameof(ZPackage.Write)
            && ((MethodInfo)instruction.operand).GetParameters()[0].ParameterType == typeof(int)));

        if (matcher.IsInvalid)
            throw new InvalidOperationException("Error patching, unable to find world version write");

        return matcher.Advance(1);
    }

    /// <summary>
    /// Matches a call or callvirt to the named ZPackage method; with argument null only the
    /// parameterless overload counts, otherwise exactly one parameter of that type.
    /// </summary>
    static bool IsZPackageCall(CodeInstruction instruction, string name, Type argument = null)
    {
        if (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt)
            return false;

        if (instruction.operand is not MethodInfo method)
            return false;

        if (method.DeclaringType != typeof(ZPackage) || method.Name != name)
            return false;

        var parameters = method.GetParameters();
        return argument is null ? parameters.Length == 0 : parameters.Length == 1 && parameters[0].ParameterType == argument;
    }

    static bool IsWorldGenVersionAccess(CodeInstruction instruction, OpCode opcode)
    {
        if (instruction.opcode != opcode)
            return false;

        return instruction.operand is FieldInfo field
            && field.DeclaringType == typeof(World)
            && field.Name == "m_worldGenVersion";
    }

    public static CodeMatcher AdvanceToAfterWorldGenVersionRead(this CodeMatcher matcher)
    {
        // Needs ReadInt immediately followed by the store into World.m_worldGenVersion, so a
        // ReadInt whose result goes elsewhere is skipped.
        matcher.MatchForward(true,
            new CodeMatch(instruction => IsZPackageCall(instruction, nameof(ZPackage.ReadInt))),
            new CodeMatch(instruction => IsWorldGenVersionAccess(instruction, OpCodes.Stfld)));

        if (matcher.IsInvalid)
            throw new InvalidOperationException("Error patching, unable to find world gen version read");

        return matcher.Advance(1);
    }

    public static CodeMatcher AdvanceToAfterWorldGeneratorInitialize(this CodeMatcher matcher)
    {
        // Only a plain call opcode is matched; a callvirt to WorldGenerator.Initialize would not
        // be found.
        matcher.MatchForward(true, new CodeMatch(instruction =>
            instruction.opcode == OpCodes.Call
            && instruction.operand is MethodInfo method
            && method.DeclaringType == typeof(WorldGenerator)
            && method.Name == nameof(WorldGenerator.Initialize)));

        if (matcher.IsInvalid)
            throw new InvalidOperationException("Error patching, unable to find WorldGenerator initialization");

        return matcher.Advance(1);
    }

    /// <summary>
    /// Labels the argument load that starts a World construction from a save with the constant
    /// error argument <c>1</c>. Does not advance the matcher past the label.
    /// </summary>
    public static CodeMatcher MatchBadVersionWorldConstructor(this CodeMatcher matcher, out Label label)
    {
        // useEnd false keeps the position on the ldarg, the first of three consecutive
        // instructions. The constant 1 is accepted in each of its three encodings, Ldc_I4_1,
        // Ldc_I4 and Ldc_I4_S, and the constructor must take exactly a SaveWithBackups and a
        // World.SaveDataError.
        matcher.MatchForward(false,
            new CodeMatch(instruction => instruction.IsLdarg()),
            new CodeMatch(instruction =>
                instruction.opcode == OpCodes.Ldc_I4_1 ||
                instruction.Is(OpCodes.Ldc_I4, 1) ||
                instruction.Is(OpCodes.Ldc_I4_S, 1)),
            new CodeMatch(instruction =>
                instruction.opcode == OpCodes.Newobj
                && ((ConstructorInfo)instruction.operand).DeclaringType == typeof(World)
                && ((ConstructorInfo)instruction.operand).GetParameters() is var parameters
                && parameters.Length == 2
                && parameters[0].ParameterType == typeof(SaveWithBackups)
                && parameters[1].ParameterType == typeof(World.SaveDataError)));

        if (matcher.IsInvalid)
            throw new InvalidOperationException("Error patching, unable to find World instancing");

        // The label sits on that ldarg, so a branch to it runs the whole argument load and
        // construction.
        matcher.CreateLabel(out label);
        return matcher;
    }

    static bool IsNewWorldConstructor(CodeInstruction instruction)
    {
        if (instruction.opcode != OpCodes.Newobj || instruction.operand is not ConstructorInfo constructor)
            return false;

        if (constructor.DeclaringType != typeof(World))
            return false;

        var parameters = constructor.GetParameters();
        // Exactly two parameters, both string, e.g. World(string, string); any other World
        // constructor is rejected.
        return parameters.Length == 2 && parameters.All(parameter => parameter.ParameterType == typeof(string));
    }

    /// <summary>FejdStartup's vanilla code stores a new world directly, e.g. <c>m_world = new World(directory, worldName)</c></summary>
    public static CodeMatcher AdvanceToAfterNewWorldAssignment(this CodeMatcher matcher)
    {
        // The World(string, string) newobj must be followed at once by stfld FejdStartup.m_world;
        // a store to a local is handled by AdvanceToAfterNewWorldStore instead.
        matcher.MatchForward(true,
            new CodeMatch(IsNewWorldConstructor),
            new CodeMatch(instruction =>
                instruction.opcode == OpCodes.Stfld
                && instruction.operand is FieldInfo field
                && field.DeclaringType == typeof(FejdStartup)
                && field.Name == "m_world"));

        if (matcher.IsInvalid)
            throw new InvalidOperationException("Error patching, unable to find new World assignment");

        return matcher.Advance(1);
    }

    /// <summary>Some world creators store the new world in a local variable before assigning it, e.g. <c>World world = new World(directory, text3)</c></summary>
    public static CodeMatcher AdvanceToAfterNewWorldStore(this CodeMatcher matcher, out CodeInstruction ld_World)
    {
        // Same constructor, but the next instruction may store to any local; the returned load
        // reads that local back.
        matcher.MatchForward(true,
            new CodeMatch(IsNewWorldConstructor),
            new CodeMatch(instruction => instruction.IsStloc()));

        if (matcher.IsInvalid)
            throw new InvalidOperationException("Error patching, unable to find new World store");

        ld_World = MatchStoreWithLoad(matcher.Instruction);

        return matcher.Advance(1);
    }

    /// <summary>A parameterless World construction stored in a local variable, e.g. <c>World world = new World()</c></summary>
    public static CodeMatcher AdvanceToAfterDefaultWorldConstructor(this CodeMatcher matcher, out CodeInstruction ld_World)
    {
        // The store must come right after the newobj; a World() passed straight into a call is not
        // matched.
        matcher.MatchForward(true,
            new CodeMatch(instruction =>
                instruction.opcode == OpCodes.Newobj
                && ((ConstructorInfo)instruction.operand).DeclaringType == typeof(World)
                && ((ConstructorInfo)instruction.operand).GetParameters().Length == 0),
            new CodeMatch(instruction => instruction.IsStloc()));

        if (matcher.IsInvalid)
            throw new InvalidOperationException("Error patching, unable to find default World instancing");

        ld_World = MatchStoreWithLoad(matcher.Instruction);

        return matcher.Advance(1);
    }
}
