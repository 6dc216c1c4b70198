// Replacement for MonoMod's IL hooks (not served here): an ILHook runs the manipulator over Cecil instructions
// in a Harmony transpiler.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil.Cil;

namespace MonoMod.Cil
{
    public enum MoveType { Before }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public readonly List<Instruction> Instrs = new List<Instruction>();
    }

    public class ILCursor
    {
        private readonly ILContext context;
        // The cursor stands before Instrs[index].
        private int index;

        public ILCursor(ILContext context)
        {
            this.context = context;
        }

        public bool TryGotoNext(MoveType moveType, Predicate<Instruction> predicate)
        {
            var found = context.Instrs.FindIndex(index, predicate);
            index = Math.Max(found, index);
            return found >= 0;
        }

        public void Remove() => context.Instrs.RemoveAt(index);

        // Cecil takes an operand of any type only through the setter.
        public void Emit(OpCode opCode, object operand = null)
        {
            var instruction = Instruction.Create(OpCodes.Nop);
            instruction.OpCode = opCode;
            instruction.Operand = operand;
            context.Instrs.Insert(index++, instruction);
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchCall(this Instruction instr, MethodBase method) => instr.OpCode.Code == Code.Call && Equals(instr.Operand, method);
    }
}

namespace MonoMod.RuntimeDetour
{
    using HarmonyLib;
    using MonoMod.Cil;
    using Emit = System.Reflection.Emit;

    public class ILHook : IDisposable
    {
        // Cecil and System.Reflection.Emit number their opcodes alike.
        private static readonly Dictionary<short, OpCode> cecilOpCodes = typeof(OpCodes).GetFields().Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        private static readonly Dictionary<short, Emit.OpCode> emitOpCodes = typeof(Emit.OpCodes).GetFields().Select(f => (Emit.OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        // The transpiler is static, so it finds the manipulator by the hooked method.
        private static readonly Dictionary<MethodBase, ILContext.Manipulator> manipulators = new Dictionary<MethodBase, ILContext.Manipulator>();
        private readonly Harmony harmony;

        public ILHook(MethodBase method, ILContext.Manipulator manipulator)
        {
            manipulators[method] = manipulator;
            harmony = new Harmony(nameof(ILHook) + method.DeclaringType + method.Name);
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ILHook).GetMethod(nameof(Transpile), BindingFlags.NonPublic | BindingFlags.Static)));
        }

        public void Dispose() => harmony.UnpatchAll(harmony.Id);

        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // Untouched instructions go back as they came, with their labels and exception blocks.
            var sources = new Dictionary<Instruction, CodeInstruction>();
            var context = new ILContext();
            var cursor = new ILCursor(context);
            foreach (var code in instructions)
            {
                cursor.Emit(cecilOpCodes[code.opcode.Value], code.operand);
                sources[context.Instrs[^1]] = code;
            }

            manipulators[original](context);
            return context.Instrs.Select(x => sources.TryGetValue(x, out var code) ? code : new CodeInstruction(emitOpCodes[x.OpCode.Value], x.Operand));
        }
    }
}
