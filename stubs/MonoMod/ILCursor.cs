// Stand-in for MonoMod's ILCursor: a place between two instructions of an ILContext, with MonoMod's
// rules for searching, emitting, removing and labels, which the plug-in's manipulators rely on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil.Cil;

namespace MonoMod.Cil
{
    /// <summary>
    /// Tracks a position by the instruction after it. It finds runs of instructions that match
    /// predicates, and it inserts or removes instructions. Labels and exception-handler bounds move
    /// onto the instruction that follows a removed one or onto a newly emitted one.
    /// </summary>
    public enum MoveType { Before, After, AfterLabel }

    public enum SearchTarget { None, Next, Prev }

    public sealed class ILCursor
    {
        // The cursor is held by the instruction after it (null at the end), so code that another
        // cursor inserts elsewhere does not shift it.
        Instruction next;
        // Labels that the next emitted instruction takes over (AfterLabel, MarkLabel).
        List<ILLabel> afterLabels = new List<ILLabel>();

        public ILCursor(ILContext context)
        {
            Context = context;
            next = context.Instrs.FirstOrDefault();
        }

        public ILContext Context { get; }
        public SearchTarget SearchTarget { get; set; }
        public Instruction Next => next;
        public Instruction Prev => Index > 0 ? Context.Instrs[Index - 1] : null;

        public int Index
        {
            get => next == null ? Context.Instrs.Count : Context.Instrs.IndexOf(next);
            set => Goto(value);
        }

        public ILCursor Clone() =>
            new ILCursor(Context) { next = next, SearchTarget = SearchTarget, afterLabels = afterLabels.ToList() };

        /// <summary>
        /// An index at or past the end puts the cursor at the end, but a negative index throws from
        /// the list here, unlike MonoMod, which counts it back from the end.
        /// </summary>
        public ILCursor Goto(int index, MoveType moveType = MoveType.Before) =>
            Goto(index < Context.Instrs.Count ? Context.Instrs[index] : null, moveType);

        public ILCursor Goto(Instruction instruction, MoveType moveType = MoveType.Before) => Goto(instruction, moveType, SearchTarget.None);

        ILCursor Goto(Instruction instruction, MoveType moveType, SearchTarget searchTarget)
        {
            next = moveType == MoveType.After ? instruction?.Next : instruction;
            afterLabels = moveType == MoveType.AfterLabel && next != null ? Context.Labels.Where(l => l.Target == next).ToList() : new List<ILLabel>();
            SearchTarget = searchTarget;
            return this;
        }

        public ILCursor GotoNext(params Func<Instruction, bool>[] predicates) => GotoNext(MoveType.Before, predicates);

        public ILCursor GotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates) =>
            TryGotoNext(moveType, predicates) ? this : throw new KeyNotFoundException($"No match in {Context.Method.FullName}");

        public bool TryGotoNext(params Func<Instruction, bool>[] predicates) => TryGotoNext(MoveType.Before, predicates);

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            // A search that continues from its last match steps past it.
            for (int i = Index + (SearchTarget == SearchTarget.Next ? 1 : 0); i + predicates.Length <= Context.Instrs.Count; i++)
                if (Match(i, moveType, predicates))
                    return true;
            return false;
        }

        public bool TryGotoPrev(params Func<Instruction, bool>[] predicates) => TryGotoPrev(MoveType.Before, predicates);

        public bool TryGotoPrev(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            for (int i = Math.Min(Index - (SearchTarget == SearchTarget.Prev ? 2 : 1), Context.Instrs.Count - predicates.Length); i >= 0; i--)
                if (Match(i, moveType, predicates))
                    return true;
            return false;
        }

        bool Match(int start, MoveType moveType, Func<Instruction, bool>[] predicates)
        {
            for (int i = 0; i < predicates.Length; i++)
                if (!predicates[i](Context.Instrs[start + i]))
                    return false;
            if (moveType == MoveType.After)
                Goto(Context.Instrs[start + predicates.Length - 1], moveType, SearchTarget.Prev);
            else
                Goto(Context.Instrs[start], moveType, SearchTarget.Next);
            return true;
        }

        // Each predicate is found in turn with gaps allowed; the cursor stays, and each returned
        // cursor stands before its match.
        public bool TryFindNext(out ILCursor[] cursors, params Func<Instruction, bool>[] predicates) => Find(out cursors, predicates, true);

        public bool TryFindPrev(out ILCursor[] cursors, params Func<Instruction, bool>[] predicates) => Find(out cursors, predicates, false);

        bool Find(out ILCursor[] cursors, Func<Instruction, bool>[] predicates, bool forward)
        {
            cursors = new ILCursor[predicates.Length];
            var c = Clone();
            for (int k = 0; k < predicates.Length; k++)
            {
                int i = forward ? k : predicates.Length - 1 - k;
                if (!(forward ? c.TryGotoNext(predicates[i]) : c.TryGotoPrev(predicates[i])))
                    return false;
                cursors[i] = c.Clone();
            }
            return true;
        }

        public ILCursor Remove()
        {
            var removed = next;
            next = removed.Next;
            Context.Instrs.Remove(removed);
            // Whatever jumped to or was bounded by the removed instruction now uses the one after it.
            foreach (var label in Context.Labels.Where(l => l.Target == removed))
                label.Target = next;
            foreach (var h in Context.Body.ExceptionHandlers)
            {
                if (h.TryStart == removed) h.TryStart = next;
                if (h.TryEnd == removed) h.TryEnd = next;
                if (h.HandlerStart == removed) h.HandlerStart = next;
                if (h.HandlerEnd == removed) h.HandlerEnd = next;
            }
            SearchTarget = SearchTarget.None;
            return this;
        }

        // An int operand of a local or argument opcode names that variable or parameter, as with
        // Cecil's ILProcessor.Create; reflection members are imported into the context.
        public ILCursor Emit(OpCode opcode, object operand = null)
        {
            var method = Context.Method;
            switch (operand)
            {
                case int i when opcode.OperandType == OperandType.InlineVar || opcode.OperandType == OperandType.ShortInlineVar:
                    operand = Context.Body.Variables[i];
                    break;
                case int i when opcode.OperandType == OperandType.InlineArg || opcode.OperandType == OperandType.ShortInlineArg:
                    operand = !method.HasThis ? method.Parameters[i] : i == 0 ? method.Body.ThisParameter : method.Parameters[i - 1];
                    break;
                case Type type:
                    operand = Context.Import(type);
                    break;
                case MethodBase member:
                    operand = Context.Import(member);
                    break;
                case FieldInfo field:
                    operand = Context.Import(field);
                    break;
            }
            return Insert(opcode, operand);
        }

        public ILCursor EmitDelegate<T>(T cb) where T : Delegate =>
            Insert(OpCodes.Call, Context.Record(Context.Module.ImportReference(cb.GetType().GetMethod("Invoke")), cb));

        ILCursor Insert(OpCode opcode, object operand)
        {
            // The opcode and operand are set after creation, so an operand that does not fit the
            // opcode is taken without a check, unlike Cecil's Instruction.Create, which throws.
            var instr = Instruction.Create(OpCodes.Nop);
            instr.OpCode = opcode;
            instr.Operand = operand;
            Context.Instrs.Insert(Index, instr);
            foreach (var label in afterLabels)
                label.Target = instr;
            afterLabels.Clear();
            SearchTarget = SearchTarget.None;
            return this;
        }

        public ILLabel DefineLabel() => Context.DefineLabel();

        public ILCursor MarkLabel(ILLabel label)
        {
            label.Target = next;
            afterLabels.Add(label);
            return this;
        }

        public bool IsBefore(Instruction instruction) => Index <= Context.Instrs.IndexOf(instruction);

        public bool IsAfter(Instruction instruction) => Index > Context.Instrs.IndexOf(instruction);
    }
}
