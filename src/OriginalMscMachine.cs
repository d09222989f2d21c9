/*
 * Executes MSC bytecode for one call tree. Each call gets its own operand stack and locals array,
 * while Globals, the instruction budget and the Trace/Functions logs are shared across nested
 * calls. Run resets the budget and logs, then Call interprets instructions and recurses for each
 * normal call. A Call opcode must be preceded by a Try that records where to resume and whether to
 * push the result. Syscalls, and functions flagged by IsBoundary, are handed to the caller's
 * delegates, and OriginalSceneClockQueries evaluates float clock tests separately.
 */
using System; using System.Collections.Generic; using System.IO;
namespace EvsaVel.Stage3Preview{
 // Interpreter for the scalar MSC opcodes.  Normal calls go through a try
 // frame; syscalls and boundary functions are supplied by the caller.
 public sealed class OriginalMscMachine{
  public readonly OriginalMscProgram Program;
  /// <summary>
  /// Globals persist across Run calls; only Trace, Functions and the budget are reset. Valid slots
  /// are 0..2047.
  /// </summary>
  public readonly int[] Globals=new int[2048];
  /// <summary>
  /// Address of every executed instruction in execution order, across all nested calls of the
  /// current Run.
  /// </summary>
  public readonly List<uint> Trace=new List<uint>();
  /// <summary>
  /// Function index appended each time Call starts interpreting one; functions handled by Boundary
  /// are not recorded.
  /// </summary>
  public readonly List<int> Functions=new List<int>();
  public Func<int,uint[],uint> Syscall; // (syscall,arguments) -> return
  /// <summary>
  /// When this returns true for a function index, Call returns Boundary's result instead of
  /// interpreting, so Boundary must then be set.
  /// </summary>
  public Func<int,bool> IsBoundary;
  public Func<int,uint[],int?> Boundary;
  /// <summary>
  /// Instructions left in the current Run, shared by every nested call, so one budget of 100000
  /// covers the whole call tree.
  /// </summary>
  int remaining;
  static InvalidDataException Error(string text)=>new InvalidDataException("Original MSC: "+text);
  /// <summary>
  /// Operand stacks hold at most 1024 values; underflow and overflow raise InvalidDataException
  /// instead of growing or wrapping.
  /// </summary>
  static int Pop(List<int> stack){if(stack.Count==0)throw Error("stack underflow");var value=stack[stack.Count-1];stack.RemoveAt(stack.Count-1);return value;}
  static void Push(List<int> stack,int value){if(stack.Count>=1024)throw Error("stack capacity");stack.Add(value);}
  /// <summary>
  /// Pops from the top into the highest index, so arguments keep their push order: a stack ending
  /// 1,2,3 with count 3 gives {1,2,3}.
  /// </summary>
  static uint[] Arguments(List<int> stack,int count){if(count<0||count>stack.Count)throw Error("argument extent");var result=new uint[count];for(var index=count-1;index>=0;index--)result[index]=unchecked((uint)Pop(stack));return result;}
  /// <summary>
  /// p[0] selects the table (0 for locals, 1 for Globals) and p[1] selects the slot; any other
  /// shape, or an out-of-range slot, throws.
  /// </summary>
  int Read(uint[] p,int[] locals){if(p.Length!=2||p[0]>1)throw Error("variable table");var values=p[0]==0?locals:Globals;if(p[1]>=values.Length)throw Error("variable index");return values[p[1]];}
  void Write(uint[] p,int[] locals,int value){if(p.Length!=2||p[0]>1)throw Error("variable table");var values=p[0]==0?locals:Globals;if(p[1]>=values.Length)throw Error("variable index");values[p[1]]=value;}
  static int Divide(int left,int right){if(right==0)throw Error("integer division by zero");if(left==int.MinValue&&right==-1)throw Error("original IDIV overflow");return left/right;}
  /// <summary>
  /// Remainder is built from Divide, so it shares its traps and keeps the dividend's sign: -7 and 2
  /// give -7-(-3*2) = -1. Shift counts use only their low five bits, so 33 shifts by 1, and
  /// comparisons yield 1 or 0.
  /// </summary>
  static int Binary(int op,int l,int r)=>op switch{
   OriginalMscOpcodes.Plus=>l+r,OriginalMscOpcodes.Minus=>l-r,OriginalMscOpcodes.Multiply=>l*r,OriginalMscOpcodes.Divide=>Divide(l,r),
   OriginalMscOpcodes.Remainder=>l-Divide(l,r)*r,OriginalMscOpcodes.And=>l&r,OriginalMscOpcodes.Or=>l|r,OriginalMscOpcodes.IfEx=>l^r,
   OriginalMscOpcodes.LeftShift=>l<<(r&31),OriginalMscOpcodes.RightShift=>l>>(r&31),OriginalMscOpcodes.Equal=>l==r?1:0,
   OriginalMscOpcodes.NotEqual=>l!=r?1:0,OriginalMscOpcodes.Less=>l<r?1:0,OriginalMscOpcodes.LessEqual=>l<=r?1:0,
   OriginalMscOpcodes.Greater=>l>r?1:0,OriginalMscOpcodes.GreaterEqual=>l>=r?1:0,_=>throw Error("binary opcode")};
  public OriginalMscMachine(OriginalMscProgram program){Program=program;}
  /// <summary>
  /// Starts at depth 0. Returns the value of a ReturnExpression, or null when the function reaches
  /// End.
  /// </summary>
  public int? Run(int function,uint[] args){Trace.Clear();Functions.Clear();remaining=100000;return Call(function,args,0);}
  int? Call(int function,uint[] args,int depth){
   // Depths 0 through 50 are allowed, so at most 51 interpreted frames can be nested.
   if(depth>50)throw Error("normal-call depth");
   if(IsBoundary?.Invoke(function)==true)return Boundary(function,args);
   // The entry must be a Begin whose first parameter (arguments taken) does not exceed its second
   // (locals allocated), with at most 1024 locals.
   var begin=Program.At(function,Program.Entries[function]);if(begin.Op!=OriginalMscOpcodes.Begin||begin.Parameters[0]>begin.Parameters[1]||begin.Parameters[1]>1024)throw Error("begin locals");
   // Extra arguments are dropped and missing ones stay 0: Begin 2,5 given three arguments keeps
   // the first two, and locals 2..4 start at 0.
   var locals=new int[begin.Parameters[1]];for(var i=0;i<Math.Min(args.Length,begin.Parameters[0]);i++)locals[i]=unchecked((int)args[i]);
   // pending, pushPending and continuation describe the Try frame waiting for its Call; at most
   // one can be open at a time.
   var stack=new List<int>();var pc=begin.Address;bool pending=false,pushPending=false;uint continuation=0;Functions.Add(function);
   while(true){
    if(--remaining<0)throw Error("instruction budget");
    // pc defaults to the fall-through address; jumps and calls overwrite it below.
    var instruction=Program.At(function,pc);Trace.Add(pc);pc=instruction.Next;var p=instruction.Parameters;int? result=null;
    switch(instruction.Op){
     // Reaching End with a Try still open is an error, because its Call never ran.
     case 0:case OriginalMscOpcodes.Begin:break;case OriginalMscOpcodes.End:if(pending)throw Error("unconsumed try frame");return null;
     case OriginalMscOpcodes.ReturnExpression:return Pop(stack);case OriginalMscOpcodes.Integer:case OriginalMscOpcodes.PackedInteger:result=unchecked((int)p[0]);break;
     // Post-increment: the variable changes, but the old value is the result.
     case OriginalMscOpcodes.Read:result=Read(p,locals);break;case OriginalMscOpcodes.Increment:case OriginalMscOpcodes.Decrement:{var old=Read(p,locals);Write(p,locals,old+(instruction.Op==OriginalMscOpcodes.Increment?1:-1));result=old;}break;
     case OriginalMscOpcodes.Assign:result=Pop(stack);Write(p,locals,result.Value);break;
     case OriginalMscOpcodes.Plus:case OriginalMscOpcodes.Minus:case OriginalMscOpcodes.Multiply:case OriginalMscOpcodes.Divide:case OriginalMscOpcodes.Remainder:case OriginalMscOpcodes.And:case OriginalMscOpcodes.Or:case OriginalMscOpcodes.IfEx:case OriginalMscOpcodes.LeftShift:case OriginalMscOpcodes.RightShift:
     case OriginalMscOpcodes.Equal:case OriginalMscOpcodes.NotEqual:case OriginalMscOpcodes.Less:case OriginalMscOpcodes.LessEqual:case OriginalMscOpcodes.Greater:case OriginalMscOpcodes.GreaterEqual:{var r=Pop(stack);var l=Pop(stack);result=Binary(instruction.Op,l,r);break;}
     case OriginalMscOpcodes.Negation:result=-Pop(stack);break;case OriginalMscOpcodes.Invert:result=~Pop(stack);break;case OriginalMscOpcodes.Not:result=Pop(stack)==0?1:0;break;
     // Op-29 indexes the table, so the eight compound opcodes must be numbered consecutively from
     // 29 in the listed order. Each one reads the variable, applies the mapped binary opcode with
     // the popped value on the right, stores the result and yields it.
     case OriginalMscOpcodes.AssignPlus:case OriginalMscOpcodes.AssignMinus:case OriginalMscOpcodes.AssignMultiply:case OriginalMscOpcodes.AssignDivide:case OriginalMscOpcodes.AssignRemainder:case OriginalMscOpcodes.AssignAnd:case OriginalMscOpcodes.AssignOr:case OriginalMscOpcodes.AssignIfEx:{var r=Pop(stack);var l=Read(p,locals);result=Binary((new[]{14,15,16,17,18,22,23,25})[instruction.Op-29],l,r);Write(p,locals,result.Value);break;}
     // p[0] is the argument count and p[1] is the syscall number; the unsigned return value is
     // reinterpreted as int.
     case OriginalMscOpcodes.Syscall:{if(Syscall==null)throw Error("missing SYS handler");var count=p[0];int sid=unchecked((int)p[1]);var args2=Arguments(stack,unchecked((int)count));result=unchecked((int)Syscall(sid,args2));break;}
     // continue skips the generic push, since Try produces no value itself; its Push flag is saved
     // for the following Call.
     case OriginalMscOpcodes.Try:{if(pending)throw Error("nested unconsumed try frame");pending=true;pushPending=instruction.Push;continuation=p[0];continue;}
     // The callee address is on top, with its arguments below. After the call, execution resumes
     // at the Try's continuation, not after the Call. The result is pushed if either the Call or
     // its Try asks for it, and a null result (the callee ended without ReturnExpression) then
     // throws.
     case OriginalMscOpcodes.Call:{if(!pending)throw Error("normal call without try frame");var fn=unchecked((uint)Pop(stack));var args2=Arguments(stack,unchecked((int)p[0]));result=Call(Program.FunctionAt(fn),args2,depth+1);pc=continuation;var wasPendingPush=instruction.Push||pushPending;pending=false;pushPending=false;if(!wasPendingPush)continue;if(result==null)throw Error("missing call result");Push(stack,result.Value);continue;}
     // JumpIf branches on nonzero and JumpIfNot on zero; the condition is popped in both cases.
     case OriginalMscOpcodes.JumpIfNot:case OriginalMscOpcodes.JumpIf:{if((Pop(stack)!=0)==(instruction.Op==OriginalMscOpcodes.JumpIf))pc=p[0];break;}
     case OriginalMscOpcodes.Jump:pc=p[0];break;
     default:throw Error("unported execution opcode 0x"+instruction.Op.ToString("x")+" at 0x"+instruction.Address.ToString("x"));
    }
    // Any remaining instruction with Push set must have produced a value; instructions that leave
    // result null cannot carry Push.
    if(instruction.Push){if(result==null)throw Error("missing pushed result");Push(stack,result.Value);}
   }
  }
 }
 // Clock notifications evaluated in single-precision arithmetic, rounding
 // every intermediate to float so a wider temporary cannot shift a frame.
 public static class OriginalSceneClockQueries{
  /// <summary>
  /// Returns 1 when activeCount is 1 or less, including zero and negative counts, and 0 otherwise.
  /// </summary>
  public static uint BlendFinished(int activeCount)=>activeCount<=1?1u:0u;
  /// <summary>
  /// Round-trips through four bytes to force the value to single precision.
  /// </summary>
  static float F(float v)=>BitConverter.ToSingle(BitConverter.GetBytes(v),0);
  /// <summary>
  /// NaN and values outside the int range become int.MinValue; other values truncate toward zero.
  /// </summary>
  static int Truncate(float v)=>float.IsNaN(v)||v>=2147483648f||v<-2147483648f?int.MinValue:(int)v;
  /// <summary>
  /// With threshold 3000, currentSeconds 0.5 gives frame 30 and 3000 centiframes, and previousFrame
  /// 29 gives 2900. The gate opens because threshold-1 = 2999 lies above 2900 and at or below 3000.
  /// An inactive clock treats both frames as 0.
  /// </summary>
  public static uint FrameGate(float previousFrame,float currentSeconds,bool binding,int threshold,bool active){
   // current = clockSeconds*60; both frames are compared in centiframes
   // against the threshold, a binding matching it within 0.01 directly.
   float frame=active?F(currentSeconds*60f):0f;
   int previousCenti=Truncate(F((active?previousFrame:0f)*100f));float centi=F(frame*100f);int currentCenti=Truncate(centi);
   if(binding&&Math.Abs(F(F(threshold)-centi))<.01f)return 1;
   // Outside a binding match, the gate fires only when threshold-1 is strictly above the previous
   // count and no more than the current count.
   int previous=threshold-1;return previousCenti<previous&&previous<=currentCenti?1u:0u;
  }
  // Checks the clock against the duration with its +0.01667 s margin and
  // -100 centisecond threshold.
  public static uint Finished(float durationSeconds,float currentSeconds,bool active){
   // When inactive, both values are 0, so the threshold is -101 against a current count of 0 and
   // the result is 1.
   float boundary=active?F(F(durationSeconds+0.016666668f)*60f):0f;float current=active?F(currentSeconds*60f):0f;
   // A duration of 0 gives a boundary of about 1 frame, and -100 times that truncates to -100. The
   // threshold is then -1, so time 0 (0 centiframes) already counts as finished.
   int threshold=-101-Truncate(F(boundary*-100f));int nowCentisecond=Truncate(F(current*100f));return threshold<=nowCentisecond?1u:0u;
  }
  /// <summary>
  /// Input is the ASCII magic HWEWMQY1, a count, then per case three floats, two bools and an int.
  /// Output is the count followed by FrameGate and Finished for each case, and trailing input bytes
  /// are rejected.
  /// </summary>
  public static void Proof(string input,string output){using var reader=new BinaryReader(File.OpenRead(input));using var writer=new BinaryWriter(File.Create(output));if(System.Text.Encoding.ASCII.GetString(reader.ReadBytes(8))!="HWEWMQY1")throw new InvalidDataException("MSC clock query proof");int count=reader.ReadInt32();writer.Write(count);for(int i=0;i<count;i++){float previousFrame=reader.ReadSingle(),time=reader.ReadSingle(),duration=reader.ReadSingle();bool binding=reader.ReadBoolean(),active=reader.ReadBoolean();int threshold=reader.ReadInt32();writer.Write(FrameGate(previousFrame,time,binding,threshold,active));writer.Write(Finished(duration,time,active));}if(reader.BaseStream.Position!=reader.BaseStream.Length)throw new InvalidDataException("MSC clock query EOF");}
 }
}
