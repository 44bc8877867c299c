// Stand-in for MonoMod's IL hooks (MonoMod.Cil, IL.RoR2): subscribing a manipulator runs it over
// the IL of the stand-in's own method, read with Mono.Cecil, and the cursor really finds and
// inserts instructions there. The patched body is not run in place of the method.
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace MonoMod.Cil
{
    public class ILContext
    {
        public ILContext(MethodDefinition method)
        {
            Method = method;
        }

        public delegate void Manipulator(ILContext il);

        public MethodDefinition Method { get; }
        public Mono.Collections.Generic.Collection<Instruction> Instrs => Method.Body.Instructions;

        /// <summary>Reads the method from its assembly's file and runs the manipulator over it.</summary>
        internal static void Hook(Type type, string methodName, Manipulator manipulator)
        {
            var module = ModuleDefinition.ReadModule(type.Assembly.Location);
            var context = new ILContext(module.GetType(type.FullName).Methods.First(m => m.Name == methodName));
            manipulator(context);
        }
    }

    public enum MoveType
    {
        Before,
        After
    }

    public class ILCursor
    {
        private readonly ILContext _context;

        public ILCursor(ILContext context)
        {
            _context = context;
        }

        /// <summary>The position: the cursor stands before the instruction at this index.</summary>
        public int Index { get; private set; }

        public bool TryGotoNext(params Func<Instruction, bool>[] predicates) => TryGotoNext(MoveType.Before, predicates);

        /// <summary>Finds the next run of instructions that match the predicates in turn.</summary>
        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            var instrs = _context.Instrs;
            for (var start = Index; start + predicates.Length <= instrs.Count; start++)
            {
                var matched = true;
                for (var k = 0; k < predicates.Length && matched; k++)
                {
                    matched = predicates[k](instrs[start + k]);
                }
                if (matched)
                {
                    Index = moveType == MoveType.After ? start + predicates.Length : start;
                    return true;
                }
            }
            return false;
        }

        public void Emit(OpCode opcode) => Insert(Instruction.Create(opcode));

        /// <summary>A local's index for the local opcodes, a constant for the others.</summary>
        public void Emit(OpCode opcode, int value)
        {
            var isLocal = opcode == OpCodes.Ldloc || opcode == OpCodes.Stloc || opcode == OpCodes.Ldloca;
            Insert(isLocal ? Instruction.Create(opcode, _context.Method.Body.Variables[value]) : Instruction.Create(opcode, value));
        }

        /// <summary>A call to the delegate's Invoke, which takes the values on the stack.</summary>
        public void EmitDelegate<T>(T callback) where T : Delegate =>
            Insert(Instruction.Create(OpCodes.Call, _context.Method.Module.ImportReference(typeof(T).GetMethod("Invoke"))));

        private void Insert(Instruction instruction)
        {
            _context.Instrs.Insert(Index, instruction);
            Index++;
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchCall<T>(this Instruction instr, string name) =>
            instr.OpCode == OpCodes.Call && Names<T>(instr, name);

        public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name) =>
            (instr.OpCode == OpCodes.Call || instr.OpCode == OpCodes.Callvirt) && Names<T>(instr, name);

        private static bool Names<T>(Instruction instr, string name) =>
            instr.Operand is MethodReference method && method.Name == name && method.DeclaringType.FullName == typeof(T).FullName;

        public static bool MatchStloc(this Instruction instr, out int index)
        {
            var code = instr.OpCode.Code;
            index = code switch
            {
                Code.Stloc_0 => 0,
                Code.Stloc_1 => 1,
                Code.Stloc_2 => 2,
                Code.Stloc_3 => 3,
                Code.Stloc_S or Code.Stloc => ((VariableDefinition)instr.Operand).Index,
                _ => -1
            };
            return index >= 0;
        }
    }
}

namespace IL.RoR2
{
    public static class FogDamageController
    {
        public static event MonoMod.Cil.ILContext.Manipulator EvaluateTeam
        {
            add => MonoMod.Cil.ILContext.Hook(typeof(global::RoR2.FogDamageController), "EvaluateTeam", value);
            remove { }
        }
    }
}
