// Stand-in for the Mono.Reflection package (no registry serves it): only what EFCore calls,
// GetInstructions() on a method, Instruction.Operand and Instruction.Previous.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace Mono.Reflection
{
    /// <summary>
    /// Mono.Reflection's Instruction also has Offset, OpCode and Next, but this one carries only
    /// Operand and Previous.
    /// </summary>
    public class Instruction
    {
        /// <summary>
        /// The number of an ldc form that carries one, the resolved method of a call, else null.
        /// </summary>
        public object Operand { get; internal set; }

        public Instruction Previous { get; internal set; }
    }

    public static class Disassembler
    {
        private static readonly Dictionary<short, OpCode> opCodes = new Dictionary<short, OpCode>();

        static Disassembler()
        {
            foreach (FieldInfo lField in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                OpCode lCode = (OpCode)lField.GetValue(null);
                opCodes[lCode.Value] = lCode;
            }
        }

        /// <summary>
        /// Decodes the IL of the method body, each instruction linked to the one before it.
        /// </summary>
        public static IList<Instruction> GetInstructions(this MethodBase aMethod)
        {
            List<Instruction> lResult = new List<Instruction>();
            byte[] lIL = aMethod.GetMethodBody().GetILAsByteArray();
            Type[] lTypeArgs = aMethod.DeclaringType != null && aMethod.DeclaringType.IsGenericType ? aMethod.DeclaringType.GetGenericArguments() : null;
            Type[] lMethodArgs = aMethod.IsGenericMethod ? aMethod.GetGenericArguments() : null;
            int lPos = 0;
            while (lPos < lIL.Length)
            {
                short lValue = lIL[lPos++];
                if (lValue == 0xFE)
                {
                    lValue = (short)(0xFE00 | lIL[lPos++]);
                }
                OpCode lCode = opCodes[lValue];
                Instruction lIns = new Instruction { Previous = lResult.Count > 0 ? lResult[lResult.Count - 1] : null };
                switch (lCode.OperandType)
                {
                    case OperandType.InlineNone:
                        break;
                    case OperandType.ShortInlineI:
                        lIns.Operand = lCode == OpCodes.Ldc_I4_S ? (object)(sbyte)lIL[lPos] : lIL[lPos];
                        lPos += 1;
                        break;
                    case OperandType.ShortInlineVar:
                    case OperandType.ShortInlineBrTarget:
                        lPos += 1;
                        break;
                    case OperandType.InlineVar:
                        lPos += 2;
                        break;
                    case OperandType.InlineI:
                        lIns.Operand = BitConverter.ToInt32(lIL, lPos);
                        lPos += 4;
                        break;
                    case OperandType.ShortInlineR:
                        lIns.Operand = BitConverter.ToSingle(lIL, lPos);
                        lPos += 4;
                        break;
                    case OperandType.InlineI8:
                        lIns.Operand = BitConverter.ToInt64(lIL, lPos);
                        lPos += 8;
                        break;
                    case OperandType.InlineR:
                        lIns.Operand = BitConverter.ToDouble(lIL, lPos);
                        lPos += 8;
                        break;
                    case OperandType.InlineMethod:
                        lIns.Operand = aMethod.Module.ResolveMethod(BitConverter.ToInt32(lIL, lPos), lTypeArgs, lMethodArgs);
                        lPos += 4;
                        break;
                    case OperandType.InlineSwitch:
                        lPos += 4 + 4 * BitConverter.ToInt32(lIL, lPos);
                        break;
                    // Mono.Reflection resolves these operands to a FieldInfo, Type, string or
                    // target Instruction, and variable and switch operands as well, but in this
                    // stub Operand stays null for all of them.
                    default:
                        // Field, type, string, signature and branch tokens: 4 bytes, not resolved.
                        lPos += 4;
                        break;
                }
                lResult.Add(lIns);
            }
            return lResult;
        }
    }
}
