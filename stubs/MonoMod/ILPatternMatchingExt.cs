// Stand-in for MonoMod's ILPatternMatchingExt: the instruction tests the plug-in's manipulators
// search with. Each takes the short and long forms of its opcode.
using System;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Utils;

namespace MonoMod.Cil
{
    public static class ILPatternMatchingExt
    {
        // The argument's slot, counting `this`.
        public static bool MatchLdarg(this Instruction instr, int value) => instr.OpCode.Code switch
        {
            >= Code.Ldarg_0 and <= Code.Ldarg_3 => instr.OpCode.Code - Code.Ldarg_0 == value,
            Code.Ldarg or Code.Ldarg_S => ((ParameterDefinition)instr.Operand).Sequence == value,
            _ => false
        };

        public static bool MatchLdloc(this Instruction instr, int value) => instr.MatchLdloc(out int index) && index == value;
        public static bool MatchLdloc(this Instruction instr, out int value) =>
            Local(instr, Code.Ldloc, Code.Ldloc_S, Code.Ldloc_0, out value);
        public static bool MatchLdloca(this Instruction instr, out int value) =>
            Local(instr, Code.Ldloca, Code.Ldloca_S, null, out value);
        public static bool MatchStloc(this Instruction instr, out int value) =>
            Local(instr, Code.Stloc, Code.Stloc_S, Code.Stloc_0, out value);

        public static bool MatchLdcI4(this Instruction instr, int value) => instr.OpCode.Code switch
        {
            Code.Ldc_I4_M1 => value == -1,
            >= Code.Ldc_I4_0 and <= Code.Ldc_I4_8 => instr.OpCode.Code - Code.Ldc_I4_0 == value,
            Code.Ldc_I4 or Code.Ldc_I4_S => Convert.ToInt32(instr.Operand) == value,
            _ => false
        };

        public static bool MatchLdstr(this Instruction instr, string value) =>
            instr.OpCode.Code == Code.Ldstr && (string)instr.Operand == value;
        public static bool MatchLdlen(this Instruction instr) => instr.OpCode.Code == Code.Ldlen;
        public static bool MatchConvI4(this Instruction instr) => instr.OpCode.Code == Code.Conv_I4;
        public static bool MatchLdelemI4(this Instruction instr) => instr.OpCode.Code == Code.Ldelem_I4;

        public static bool MatchBrfalse(this Instruction instr, out ILLabel value) => Branch(instr, Code.Brfalse, Code.Brfalse_S, out value);
        public static bool MatchBle(this Instruction instr, out ILLabel value) => Branch(instr, Code.Ble, Code.Ble_S, out value);
        public static bool MatchBleUn(this Instruction instr, out ILLabel value) => Branch(instr, Code.Ble_Un, Code.Ble_Un_S, out value);
        public static bool MatchBlt(this Instruction instr, out ILLabel value) => Branch(instr, Code.Blt, Code.Blt_S, out value);

        public static bool MatchCall(this Instruction instr, MethodBase method) =>
            instr.OpCode.Code == Code.Call && Is(instr.Operand as MethodReference, method);
        public static bool MatchCall(this Instruction instr, Type type, string name) =>
            instr.OpCode.Code == Code.Call && Is(instr.Operand as MethodReference, type, name);
        public static bool MatchCallvirt(this Instruction instr, MethodBase method) =>
            instr.OpCode.Code == Code.Callvirt && Is(instr.Operand as MethodReference, method);
        public static bool MatchCallOrCallvirt(this Instruction instr, MethodBase method) =>
            instr.MatchCallOrCallvirt(out var m) && Is(m, method);
        public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name) =>
            instr.MatchCallOrCallvirt(out var m) && Is(m, typeof(T), name);

        public static bool MatchCallOrCallvirt(this Instruction instr, out MethodReference value)
        {
            value = instr.OpCode.Code == Code.Call || instr.OpCode.Code == Code.Callvirt ? instr.Operand as MethodReference : null;
            return value != null;
        }

        public static bool MatchNewobj<T>(this Instruction instr) =>
            instr.OpCode.Code == Code.Newobj && instr.Operand is MethodReference m && m.DeclaringType.Is(typeof(T));

        public static bool MatchLdfld<T>(this Instruction instr, string name) => Field(instr, Code.Ldfld, typeof(T), name);
        public static bool MatchLdfld(this Instruction instr, FieldInfo field) =>
            field != null && Field(instr, Code.Ldfld, field.DeclaringType, field.Name);
        public static bool MatchStfld<T>(this Instruction instr, string name) => Field(instr, Code.Stfld, typeof(T), name);
        public static bool MatchStfld(this Instruction instr, FieldInfo field) =>
            field != null && Field(instr, Code.Stfld, field.DeclaringType, field.Name);
        public static bool MatchLdsfld(this Instruction instr, Type type, string name) => Field(instr, Code.Ldsfld, type, name);

        static bool Is(MethodReference m, Type type, string name) => m != null && m.Name == name && m.DeclaringType.Is(type);

        // Parameters are compared as declared, with generic parameters by position: a Cecil
        // reference carries the definition's signature, so the reflection side is resolved to it.
        static bool Is(MethodReference m, MethodBase method)
        {
            if (method == null || !Is(m, method.DeclaringType, method.Name))
                return false;
            var parameters = method.Module.ResolveMethod(method.MetadataToken).GetParameters();
            return m.Parameters.Count == parameters.Length && parameters.Select((p, i) => m.Parameters[i].ParameterType.Is(p.ParameterType)).All(same => same);
        }

        static bool Field(Instruction instr, Code code, Type type, string name) =>
            instr.OpCode.Code == code && instr.Operand is FieldReference f && f.Name == name && f.DeclaringType.Is(type);

        static bool Branch(Instruction instr, Code code, Code shortCode, out ILLabel label)
        {
            // The label is set even when the match fails, if the instruction is some other branch.
            // MonoMod gives null whenever the match fails.
            label = instr.Operand as ILLabel;
            return instr.OpCode.Code == code || instr.OpCode.Code == shortCode;
        }

        static bool Local(Instruction instr, Code code, Code shortCode, Code? first, out int index)
        {
            var c = instr.OpCode.Code;
            index = c == code || c == shortCode ? ((VariableReference)instr.Operand).Index
                : c >= first && c <= first + 3 ? c - first.Value : -1;
            return index >= 0;
        }
    }
}
