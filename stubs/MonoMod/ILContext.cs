// Stand-in for MonoMod's ILContext and ILLabel: a hooked method's body read with Mono.Cecil, changed
// by manipulators, then turned into Harmony code instructions for the transpiler that replaces it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using Code = Mono.Cecil.Cil.Code;
using SRE = System.Reflection.Emit;

namespace MonoMod.Cil
{
    public sealed class ILLabel
    {
        public Instruction Target { get; set; }
    }

    public sealed class ILContext
    {
        public delegate void Manipulator(ILContext il);

        static readonly Dictionary<short, SRE.OpCode> opcodes = new Dictionary<short, SRE.OpCode>();
        static readonly Dictionary<string, SRE.OpCode> opcodesByName = new Dictionary<string, SRE.OpCode>();
        static readonly MethodInfo callClosure = typeof(CodeInstruction).GetMethod(nameof(CodeInstruction.CallClosure));
        // Harmony's netstandard build types its labels with mscorlib's Label, which the
        // netstandard2.1 reference facade does not forward, so the list is reached untyped.
        static readonly FieldInfo labelsField = typeof(CodeInstruction).GetField("labels");

        static readonly List<Delegate> delegates = new List<Delegate>();

        internal readonly List<ILLabel> Labels = new List<ILLabel>();
        // What the references made while manipulating stand for: the reflection member they were
        // imported from, or the delegate of an EmitDelegate call.
        readonly Dictionary<MemberReference, object> refs = new Dictionary<MemberReference, object>();
        readonly MethodBase target;
        readonly VariableDefinition[] fileVariables;

        static ILContext()
        {
            foreach (var field in typeof(SRE.OpCodes).GetFields())
            {
                var opcode = (SRE.OpCode)field.GetValue(null);
                opcodes[opcode.Value] = opcodesByName[opcode.Name] = opcode;
            }
        }

        public static Delegate GetDelegate(int index)
        {
            lock (delegates) return delegates[index];
        }

        /// <summary>A method taking the delegate's arguments that fetches the delegate and invokes it.</summary>
        static SRE.DynamicMethod DelegateStub(Delegate closure)
        {
            MethodInfo invoke = closure.GetType().GetMethod("Invoke");
            Type[] args = invoke.GetParameters().Select(p => p.ParameterType).ToArray();
            var stub = new SRE.DynamicMethod("EmitDelegate", invoke.ReturnType, args, typeof(ILContext).Module, true);
            SRE.ILGenerator il = stub.GetILGenerator();
            lock (delegates)
            {
                il.Emit(SRE.OpCodes.Ldc_I4, delegates.Count);
                delegates.Add(closure);
            }
            il.Emit(SRE.OpCodes.Call, typeof(ILContext).GetMethod(nameof(GetDelegate)));
            il.Emit(SRE.OpCodes.Castclass, closure.GetType());
            for (short i = 0; i < args.Length; i++) il.Emit(SRE.OpCodes.Ldarg, i);
            il.Emit(SRE.OpCodes.Callvirt, invoke);
            il.Emit(SRE.OpCodes.Ret);
            return stub;
        }

        internal ILContext(MethodDefinition method, MethodBase target)
        {
            Method = method;
            this.target = target;
            fileVariables = Body.Variables.ToArray();
            // Branches hold labels while manipulating, so a jump keeps its target when code is
            // inserted before it, and Remove can hand the target on.
            foreach (var instr in Instrs)
            {
                if (instr.Operand is Instruction to)
                    instr.Operand = LabelAt(to);
                else if (instr.Operand is Instruction[] cases)
                    instr.Operand = cases.Select(LabelAt).ToArray();
            }
        }

        public MethodDefinition Method { get; }
        public Mono.Cecil.Cil.MethodBody Body => Method.Body;
        public Collection<Instruction> Instrs => Body.Instructions;
        public ModuleDefinition Module => Method.Module;

        public TypeReference Import(Type type) => Record(Module.ImportReference(type), type);
        public MethodReference Import(MethodBase method) => Record(Module.ImportReference(method), method);
        public FieldReference Import(FieldInfo field) => Record(Module.ImportReference(field), field);

        public ILLabel DefineLabel()
        {
            var label = new ILLabel();
            Labels.Add(label);
            return label;
        }

        ILLabel LabelAt(Instruction instr)
        {
            var label = Labels.FirstOrDefault(l => l.Target == instr) ?? DefineLabel();
            label.Target = instr;
            return label;
        }

        internal T Record<T>(T reference, object member) where T : MemberReference
        {
            refs[reference] = member;
            return reference;
        }

        internal List<CodeInstruction> ToHarmony(SRE.ILGenerator generator)
        {
            // Every variable is a new local of the generator: those from the file take the types
            // the runtime gives them, added ones the type they were imported from.
            var fileLocals = target.GetMethodBody().LocalVariables;
            var locals = Body.Variables.Select(v => Array.IndexOf(fileVariables, v) is var i && i >= 0
                ? generator.DeclareLocal(fileLocals[i].LocalType, fileLocals[i].IsPinned)
                : generator.DeclareLocal((Type)Resolve(v.VariableType))).ToArray();
            var labels = new Dictionary<Instruction, SRE.Label>();
            SRE.Label Label(Instruction instr) => labels.TryGetValue(instr ?? throw new InvalidOperationException(
                $"A label in {Method.FullName} has no target"), out var label) ? label : labels[instr] = generator.DefineLabel();

            var codes = new List<CodeInstruction>();
            foreach (var instr in Instrs)
            {
                var opcode = opcodes[instr.OpCode.Value];
                var operand = instr.Operand;
                var code = instr.OpCode.Code;
                if (code >= Code.Ldloc_0 && code <= Code.Ldloc_3)
                    (opcode, operand) = (SRE.OpCodes.Ldloc, locals[code - Code.Ldloc_0]);
                else if (code >= Code.Stloc_0 && code <= Code.Stloc_3)
                    (opcode, operand) = (SRE.OpCodes.Stloc, locals[code - Code.Stloc_0]);
                else if (operand is MethodReference method && refs.TryGetValue(method, out var member) && member is Delegate closure)
                {
                    // Harmony's CallClosure keeps the target only when its type has public instance
                    // fields (a compiler closure); any other target, such as a component whose method
                    // was passed, would be replaced by a new instance, so that delegate gets a stub.
                    if (closure.Target != null && !closure.Target.GetType().GetFields().Any(f => !f.IsStatic))
                        (opcode, operand) = (SRE.OpCodes.Call, DelegateStub(closure));
                    else
                    {
                        var call = (CodeInstruction)callClosure.MakeGenericMethod(closure.GetType()).Invoke(null, new object[] { closure });
                        (opcode, operand) = (call.opcode, call.operand);
                    }
                }
                else
                    operand = operand switch
                    {
                        Instruction to => Label(to),
                        ILLabel label => Label(label.Target),
                        Instruction[] cases => cases.Select(Label).ToArray(),
                        ILLabel[] cases => cases.Select(l => Label(l.Target)).ToArray(),
                        VariableDefinition variable => locals[variable.Index],
                        ParameterDefinition parameter => (short)parameter.Sequence,
                        sbyte value => (int)value,
                        MemberReference reference => Resolve(reference),
                        _ => operand
                    };
                // Long forms, as the operands are now builders, labels and full-width values.
                if (opcode.Name.EndsWith(".s"))
                    opcode = opcodesByName[opcode.Name.Substring(0, opcode.Name.Length - 2)];
                codes.Add(new CodeInstruction(opcode, operand));
            }

            CodeInstruction At(Instruction instr) => Instrs.IndexOf(instr) is var i && i >= 0 ? codes[i]
                : throw new InvalidOperationException($"{instr} is not in {Method.FullName}");
            foreach (var pair in labels)
                ((IList)labelsField.GetValue(At(pair.Key))).Add(pair.Value);
            // Handlers that share a try form one block. Cecil lists inner handlers first, so blocks
            // begin outermost first and end innermost first.
            var tries = Body.ExceptionHandlers.GroupBy(h => (h.TryStart, h.TryEnd)).ToList();
            foreach (var handlers in Enumerable.Reverse(tries))
            {
                At(handlers.Key.TryStart).blocks.Add(new ExceptionBlock(ExceptionBlockType.BeginExceptionBlock));
                foreach (var h in handlers)
                    At(h.HandlerStart).blocks.Add(new ExceptionBlock(h.HandlerType switch
                    {
                        ExceptionHandlerType.Catch => ExceptionBlockType.BeginCatchBlock,
                        ExceptionHandlerType.Finally => ExceptionBlockType.BeginFinallyBlock,
                        ExceptionHandlerType.Fault => ExceptionBlockType.BeginFaultBlock,
                        _ => throw new NotSupportedException($"Exception filters ({Method.FullName})")
                    }, h.CatchType == null ? null : (Type)Resolve(h.CatchType)));
            }
            foreach (var handlers in tries)
                At(handlers.Last().HandlerEnd?.Previous ?? Instrs.Last()).blocks.Add(new ExceptionBlock(ExceptionBlockType.EndExceptionBlock));
            return codes;
        }

        object Resolve(MemberReference reference)
        {
            if (refs.TryGetValue(reference, out var member))
                return member;
            var typeArgs = target.DeclaringType.IsGenericType ? target.DeclaringType.GetGenericArguments() : null;
            var methodArgs = target.IsGenericMethod ? target.GetGenericArguments() : null;
            switch (reference)
            {
                case GenericParameter parameter:
                    return (parameter.Type == GenericParameterType.Method ? methodArgs : typeArgs)[parameter.Position];
                case MemberReference _ when reference.MetadataToken.RID != 0:
                    // Read from a file: by token, in the target's module or, for a definition that
                    // Cecil resolved into another assembly, in that loaded assembly.
                    var module = reference.Module == Module ? target.Module : Assembly.Load(reference.Module.Assembly.FullName).ManifestModule;
                    return module.ResolveMember(reference.MetadataToken.ToInt32(), typeArgs, methodArgs);
                // Types in signatures (a variable's type, a call's result) carry no token.
                case GenericInstanceType generic:
                    var arguments = generic.GenericArguments.Select(a => (Type)Resolve(a)).ToArray();
                    return ((Type)Resolve(generic.ElementType)).MakeGenericType(arguments);
                case ArrayType array:
                    var element = (Type)Resolve(array.ElementType);
                    return array.IsVector ? element.MakeArrayType() : element.MakeArrayType(array.Rank);
                case TypeReference type:
                    var assembly = type.Scope as AssemblyNameReference ?? type.Module.Assembly.Name;
                    return Type.GetType(type.FullName.Replace('/', '+') + ", " + assembly.FullName, true);
            }
            throw new NotSupportedException($"Cannot resolve {reference.FullName} in {Method.FullName}");
        }
    }
}
