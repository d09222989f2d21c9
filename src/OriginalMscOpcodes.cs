namespace EvsaVel.Stage3Preview {
// Opcode numbers of the MSC machines: op = byte & 127, and OriginalMscProgram.Formats[op] gives
// the operands. Each op that returns or kills with a value comes before its plain form:
// ReturnExpression 6 and KillReturn 8 pop the value, Return 7 and KillSelf 9 give 0. 4 and 5 are
// jumps the task machine names by number.
// Constants, not an enum, because the machines switch on and compare the int Instruction.Op.
public static class OriginalMscOpcodes {
  public const int Begin=2,End=3,ReturnExpression=6,Return=7,KillReturn=8,KillSelf=9,Integer=10,Read=11,PackedInteger=13;
  public const int Plus=14,Minus=15,Multiply=16,Divide=17,Remainder=18,Negation=19,Increment=20,Decrement=21,And=22,Or=23,Invert=24,IfEx=25,LeftShift=26,RightShift=27;
  public const int Assign=28,AssignPlus=29,AssignMinus=30,AssignMultiply=31,AssignDivide=32,AssignRemainder=33,AssignAnd=34,AssignOr=35,AssignIfEx=36;
  public const int Equal=37,NotEqual=38,Less=39,LessEqual=40,Greater=41,GreaterEqual=42,Not=43;
  public const int Syscall=45,Try=46,Call=47,NewCall=48,ProcedureCall=49,Not2=50,Pop=51,JumpIfNot=52,JumpIf=53,Jump=54;
}
}
