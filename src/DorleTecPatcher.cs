using Mono.Cecil;
using Mono.Cecil.Cil;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// For each shim method below we add an overload with the old signature that forwards
/// to the new one (filling defaults for parameters the old signature didn't have).
/// </summary>
public static class DorleTecPatcher
{
    public static IEnumerable<string> TargetDLLs { get { yield return "assembly_valheim.dll"; } }

    /// <summary>
    /// Each row holds a type name, a method name, then the full names of the old parameter types in
    /// order; Cecil writes nested types with a slash.
    /// </summary>
    private static readonly string[][] Shims = new[]
    {
        new[] { "Character", "Message", "MessageHud/MessageType", "System.String", "System.Int32", "UnityEngine.Sprite" },
        new[] { "SEMan", "AddStatusEffect", "System.Int32", "System.Boolean", "System.Int32", "System.Single" },
    };

    public static void Patch(AssemblyDefinition assembly)
    {
        foreach (var row in Shims)
        {
            // A row that throws is skipped, so the remaining rows are still processed.
            try { AddForwardingOverload(assembly.MainModule, row[0], row[1], row.Skip(2).ToArray()); }
            catch (System.Exception) { }
        }
    }

    /// <summary>
    /// Compares the parameter count, then the first min(oldTypes.Length, count) parameter types by
    /// full name.
    /// </summary>
    private static bool ParamsMatch(MethodDefinition m, string[] oldTypes, int count)
    {
        if (m.Parameters.Count != count) return false;
        for (int i = 0; i < oldTypes.Length && i < count; i++)
            if (m.Parameters[i].ParameterType.FullName != oldTypes[i]) return false;
        return true;
    }

    private static void AddForwardingOverload(ModuleDefinition module, string typeName, string methodName, string[] oldTypes)
    {
        var t = module.GetType(typeName);
        if (t == null) return;

        // An overload with exactly the old signature already exists, so running the patch again
        // adds no duplicate.
        if (t.Methods.Any(m => m.Name == methodName && ParamsMatch(m, oldTypes, oldTypes.Length)))
            return;

        // The target must take more parameters than the old signature and begin with the old
        // types; the first such method in declaration order is used.
        var target = t.Methods.FirstOrDefault(m =>
            m.Name == methodName && m.Parameters.Count > oldTypes.Length && ParamsMatch(m, oldTypes, m.Parameters.Count));
        if (target == null) return;

        var attrs = MethodAttributes.Public | MethodAttributes.HideBySig;
        if (target.IsStatic) attrs |= MethodAttributes.Static;

        // The shim copies the target's static-ness and return type and is always public.
        var shim = new MethodDefinition(methodName, attrs, target.ReturnType) { HasThis = !target.IsStatic };
        for (int i = 0; i < oldTypes.Length; i++)
            shim.Parameters.Add(new ParameterDefinition(target.Parameters[i].Name, ParameterAttributes.None, target.Parameters[i].ParameterType));
        shim.Body.InitLocals = true;

        var il = shim.Body.GetILProcessor();
        // For an instance target, `this` is passed through before the arguments.
        if (!target.IsStatic) il.Emit(OpCodes.Ldarg_0);
        for (int i = 0; i < oldTypes.Length; i++) il.Emit(OpCodes.Ldarg, shim.Parameters[i]);
        // Parameters past the old signature get defaults; for example, a four-type row against a
        // five-parameter target loads four arguments and one default.
        for (int i = oldTypes.Length; i < target.Parameters.Count; i++)
            EmitDefault(shim, il, target.Parameters[i]);
        // Non-virtual instance methods use call; virtual ones use callvirt.
        il.Emit(target.IsStatic || !target.IsVirtual ? OpCodes.Call : OpCodes.Callvirt, target);
        il.Emit(OpCodes.Ret);

        t.Methods.Add(shim);
    }

    private static void EmitDefault(MethodDefinition shim, ILProcessor il, ParameterDefinition p)
    {
        // Only bool, int, short, byte and float constants are pushed directly; any other constant
        // falls through to the type default below.
        if (p.HasConstant && p.Constant != null)
        {
            object c = p.Constant;
            if (c is bool b) { il.Emit(b ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0); return; }
            if (c is int i) { il.Emit(OpCodes.Ldc_I4, i); return; }
            if (c is short s) { il.Emit(OpCodes.Ldc_I4, s); return; }
            if (c is byte y) { il.Emit(OpCodes.Ldc_I4, (int)y); return; }
            if (c is float f) { il.Emit(OpCodes.Ldc_R4, f); return; }
        }
        // Value types get a zeroed local via initobj; reference types, and types that fail to
        // resolve, get null.
        var def = p.ParameterType.Resolve();
        if (def != null && def.IsValueType)
        {
            var v = new VariableDefinition(p.ParameterType);
            shim.Body.Variables.Add(v);
            il.Emit(OpCodes.Ldloca, v);
            il.Emit(OpCodes.Initobj, p.ParameterType);
            il.Emit(OpCodes.Ldloc, v);
        }
        else il.Emit(OpCodes.Ldnull);
    }
}
