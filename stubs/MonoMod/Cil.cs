// Stand-in for MonoMod's IL hooks (MonoMod.Cil, IL.RoR2): subscribing a manipulator runs it over
// the IL of the stand-in's own method, read with Mono.Cecil, where the cursor really finds and
// inserts instructions. The patched body is then emitted as a DynamicMethod, which the hooked
// method's caller runs in its place.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Mono.Cecil;
using Mono.Cecil.Cil;
using OpCode = Mono.Cecil.Cil.OpCode;
using OpCodes = Mono.Cecil.Cil.OpCodes;
using OperandType = System.Reflection.Emit.OperandType;
using EmitOpCodes = System.Reflection.Emit.OpCodes;

namespace MonoMod.Cil
{
    public class ILContext
    {
        private static readonly Dictionary<(Type, string), ILContext> Hooked = new Dictionary<(Type, string), ILContext>();
        private static readonly List<Delegate> Kept = new List<Delegate>();

        // Cecil and Reflection.Emit give each opcode the same value.
        private static readonly Dictionary<short, System.Reflection.Emit.OpCode> OpCodesByValue = typeof(EmitOpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (System.Reflection.Emit.OpCode)f.GetValue(null))
            .ToDictionary(o => o.Value);

        private readonly Dictionary<Instruction, Delegate> _delegates = new Dictionary<Instruction, Delegate>();
        private DynamicMethod _patched;

        public ILContext(MethodDefinition method)
        {
            Method = method;
        }

        public delegate void Manipulator(ILContext il);

        public MethodDefinition Method { get; }
        public Mono.Collections.Generic.Collection<Instruction> Instrs => Method.Body.Instructions;

        /// <summary>
        /// Runs the manipulator over the method's IL, read from its assembly's file once (later
        /// hooks patch the patched body), and emits the result.
        /// </summary>
        internal static void Hook(Type type, string methodName, Manipulator manipulator)
        {
            if (!Hooked.TryGetValue((type, methodName), out var context))
            {
                var module = ModuleDefinition.ReadModule(type.Assembly.Location);
                context = new ILContext(module.GetType(type.FullName).Methods.First(m => m.Name == methodName));
                Hooked[(type, methodName)] = context;
            }
            manipulator(context);
            context._patched = context.Emit(type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic |
                                                                       BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly));
        }

        /// <summary>Runs the hooked method's patched body, if a hook is installed; false if not.</summary>
        internal static bool RunPatched(object instance, string methodName, params object[] args)
        {
            if (!Hooked.TryGetValue((instance.GetType(), methodName), out var context))
            {
                return false;
            }
            context._patched.Invoke(null, args.Prepend(instance).ToArray());
            return true;
        }

        internal void Keep(Instruction call, Delegate callback) => _delegates[call] = callback;

        public static Delegate KeptAt(int index) => Kept[index];

        private DynamicMethod Emit(MethodInfo original)
        {
            var types = original.GetParameters().Select(p => p.ParameterType);
            var method = new DynamicMethod(original.Name, original.ReturnType,
                (original.IsStatic ? types : types.Prepend(original.DeclaringType)).ToArray(), original.DeclaringType, true);
            var il = method.GetILGenerator();
            foreach (var local in original.GetMethodBody().LocalVariables)
            {
                il.DeclareLocal(local.LocalType);
            }
            // The operands read from the file resolve through the loaded module by their token.
            var module = original.Module;
            var labels = Instrs.ToDictionary(i => i, i => il.DefineLabel());
            foreach (var instr in Instrs)
            {
                il.MarkLabel(labels[instr]);
                var opcode = OpCodesByValue[instr.OpCode.Value];
                var token = (instr.Operand as MemberReference)?.MetadataToken.ToInt32() ?? 0;
                switch (instr.Operand)
                {
                    case null:
                        il.Emit(opcode);
                        break;
                    case Instruction target:
                        // Inserted instructions can push a short branch out of its reach.
                        il.Emit(opcode.OperandType == OperandType.ShortInlineBrTarget
                            ? OpCodesByValue.Values.First(o => o.Name == opcode.Name.Replace(".s", ""))
                            : opcode, labels[target]);
                        break;
                    case VariableDefinition local when opcode.OperandType == OperandType.ShortInlineVar:
                        il.Emit(opcode, (byte)local.Index);
                        break;
                    case VariableDefinition local:
                        il.Emit(opcode, (short)local.Index);
                        break;
                    case MethodReference _ when _delegates.TryGetValue(instr, out var callback):
                        il.Emit(EmitOpCodes.Call, Invoker(callback));
                        break;
                    case MethodReference _ when module.ResolveMethod(token) is ConstructorInfo constructor:
                        il.Emit(opcode, constructor);
                        break;
                    case MethodReference _:
                        il.Emit(opcode, (MethodInfo)module.ResolveMethod(token));
                        break;
                    case FieldReference _:
                        il.Emit(opcode, module.ResolveField(token));
                        break;
                    case TypeReference _:
                        il.Emit(opcode, module.ResolveType(token));
                        break;
                    case sbyte value:
                        il.Emit(opcode, value);
                        break;
                    case int value:
                        il.Emit(opcode, value);
                        break;
                    case float value:
                        il.Emit(opcode, value);
                        break;
                    default:
                        // An operand of any other kind, such as a string, a long, a double or a
                        // branch table, throws here, where MonoMod carries any IL.
                        throw new NotSupportedException($"{instr.OpCode} {instr.Operand}");
                }
            }
            return method;
        }

        /// <summary>
        /// A static method that takes the delegate's arguments off the stack and runs its Invoke
        /// on the kept instance.
        /// </summary>
        private static DynamicMethod Invoker(Delegate callback)
        {
            Kept.Add(callback);
            var invoke = callback.GetType().GetMethod("Invoke");
            var types = invoke.GetParameters().Select(p => p.ParameterType).ToArray();
            var method = new DynamicMethod("Invoke", invoke.ReturnType, types, typeof(ILContext), true);
            var il = method.GetILGenerator();
            il.Emit(EmitOpCodes.Ldc_I4, Kept.Count - 1);
            il.Emit(EmitOpCodes.Call, typeof(ILContext).GetMethod(nameof(KeptAt)));
            il.Emit(EmitOpCodes.Castclass, callback.GetType());
            for (short k = 0; k < types.Length; k++)
            {
                il.Emit(EmitOpCodes.Ldarg, k);
            }
            il.Emit(EmitOpCodes.Callvirt, invoke);
            il.Emit(EmitOpCodes.Ret);
            return method;
        }
    }

    /// <summary>
    /// Holds two of the moves; MonoMod's MoveType also has AfterLabel, which this stub lacks.
    /// </summary>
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

        /// <summary>A call to the delegate's Invoke on this instance, which takes the values on the stack.</summary>
        public void EmitDelegate<T>(T callback) where T : Delegate
        {
            var call = Instruction.Create(OpCodes.Call, _context.Method.Module.ImportReference(typeof(T).GetMethod("Invoke")));
            _context.Keep(call, callback);
            Insert(call);
        }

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
            index = instr.OpCode.Code switch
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
            // Removing does nothing here, so the patched body stays in place, whereas
            // unsubscribing a MonoMod IL hook undoes it.
            remove { }
        }
    }
}
