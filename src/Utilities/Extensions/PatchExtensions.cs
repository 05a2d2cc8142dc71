// The plug-in's helpers for IL manipulators: adding a local, skipping a call, and finding a local of
// a given type.
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.Utils;

namespace RoRGauntlet.Utilities.Extensions
{
    public static class PatchExtensions
    {
        public static VariableDefinition AddVariable<T>(this ILContext il)
        {
            // Imported through the context, so the patched method gets a local of the real type.
            var variable = new VariableDefinition(il.Import(typeof(T)));
            il.Body.Variables.Add(variable);
            return variable;
        }

        // The cursor stands before a call. The branch (e.g. Brtrue on a bool pushed before it), when
        // taken, skips the call: its arguments are dropped and emitSkippedReturnValue, or the default
        // of the call's type, gives its result. The cursor ends after the call.
        public static void EmitSkipMethodCall(this ILCursor c, OpCode branch, Action<ILCursor> emitSkippedReturnValue = null)
        {
            var method = (MethodReference)c.Next.Operand;
            var skip = c.DefineLabel();
            var end = c.DefineLabel();
            c.Emit(branch, skip);
            c.Index++;
            c.Emit(OpCodes.Br, end);

            c.MarkLabel(skip);
            for (int i = method.Parameters.Count + (method.HasThis ? 1 : 0); i > 0; i--)
                c.Emit(OpCodes.Pop);
            if (method.ReturnType.MetadataType != MetadataType.Void)
            {
                if (emitSkippedReturnValue != null)
                {
                    emitSkippedReturnValue(c);
                }
                else
                {
                    // initobj on a fresh local yields the default of any type, value or reference.
                    var result = new VariableDefinition(method.ReturnType);
                    c.Context.Body.Variables.Add(result);
                    c.Emit(OpCodes.Ldloca, result);
                    c.Emit(OpCodes.Initobj, method.ReturnType);
                    c.Emit(OpCodes.Ldloc, result);
                }
            }
            c.MarkLabel(end);
        }

        // Loads, loads the address of, or stores a local whose type is exactly the given type.
        public static bool MatchLdloc(this Instruction instruction, Type type, ILContext il, out int index) =>
            instruction.MatchLdloc(out index) && il.Body.Variables[index].VariableType.Is(type);

        public static bool MatchLdloca(this Instruction instruction, Type type, ILContext il, out int index) =>
            instruction.MatchLdloca(out index) && il.Body.Variables[index].VariableType.Is(type);

        public static bool MatchStloc(this Instruction instruction, Type type, ILContext il, out int index) =>
            instruction.MatchStloc(out index) && il.Body.Variables[index].VariableType.Is(type);
    }
}
