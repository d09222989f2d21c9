namespace EvsaVel.Stage3Preview {
// Opcode numbers of the MSC machines: op = byte & 127, and OriginalMscProgram.Formats[op] gives
// the operands. Each name sits on the slot whose format matches what the machines read from
// Parameters. Begin reads two H, so it is 2. The compound-assign table fixes Plus..Remainder at
// 14-18, And 22, Or 23, IfEx 25 and AssignPlus..AssignIfEx at 29-36, all BH. The other BH slots
// are the variable ops: Read 11, Increment/Decrement 20/21 and Assign 28, just below 29. Syscall
// reads BB, so it is 45. Try and the three calls read I, B, B, B, which gives the run 46-49.
// Not2 and Pop are the two empty slots after it, and the I slots 52-54 are the jumps. 4 and 5
// are the raw jumps the task machine names by number, and 10 (I) and 13 (H) hold the two
// integer forms. The empty slots left, in the order the code lists them: End, Return,
// ReturnExpression, KillReturn and KillSelf at 3 and 6-9, LeftShift/RightShift 26-27 after IfEx,
// Equal..GreaterEqual 37-42, and Negation, Invert, Not at 19, 24 and 43.
// Constants, not an enum, because the machines switch on and compare the int Instruction.Op.
public static class OriginalMscOpcodes {
  public const int Begin=2,End=3,Return=6,ReturnExpression=7,KillReturn=8,KillSelf=9,Integer=10,Read=11,PackedInteger=13;
  public const int Plus=14,Minus=15,Multiply=16,Divide=17,Remainder=18,Negation=19,Increment=20,Decrement=21,And=22,Or=23,Invert=24,IfEx=25,LeftShift=26,RightShift=27;
  public const int Assign=28,AssignPlus=29,AssignMinus=30,AssignMultiply=31,AssignDivide=32,AssignRemainder=33,AssignAnd=34,AssignOr=35,AssignIfEx=36;
  public const int Equal=37,NotEqual=38,Less=39,LessEqual=40,Greater=41,GreaterEqual=42,Not=43;
  public const int Syscall=45,Try=46,Call=47,NewCall=48,ProcedureCall=49,Not2=50,Pop=51,JumpIfNot=52,JumpIf=53,Jump=54;
}
}
