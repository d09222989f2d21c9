/*
 * Runs MSC bytecode as cooperative tasks. Each line owns a fixed 1024-word frame stack holding
 * arguments, locals and saved return frames. Step runs each requested active line from its Entry
 * until it ends, aborts, or hands off to a new entry. Bind and the task syscall (number 2) start,
 * kill and query lines; every other syscall goes to WorldSyscall, and all syscalls are reported to
 * ObserveSyscall. Globals are shared by all lines, and PortableMscTaskProof replays scripted
 * transactions from a file and writes out state, syscalls and trace.
 */
using System;using System.Collections.Generic;using System.IO;
namespace EvsaVel.Stage3Preview{
 // One 1024-word stack per task line; locals live from LocalBase and Mode
 // tells the next begin how to take its arguments.
 public sealed class OriginalMscTaskFrame{
  /// <summary>
  /// Holds argument words, locals starting at LocalBase, and the three-word frames pushed by Try;
  /// Height is the next free slot.
  /// </summary>
  public readonly int[] Stack=new int[1024];
  /// <summary>
  /// Entry is where the next Step starts (0 means nothing to run), and Current is the last executed
  /// address. Mode 0 means plain entry, 1 follows a Call, 2 follows a bind or NewCall, and 3
  /// follows a ProcedureCall.
  /// </summary>
  public uint Entry; public uint Current; public int Height,LocalBase; public ushort Mode;
  public void ClearStack(){Array.Clear(Stack,0,Stack.Length);Height=LocalBase=0;}
  /// <summary>
  /// Serialised little-endian as Entry, Current, 1024 stack words, 16 fixed filler words, Height,
  /// LocalBase, Mode and a zero ushort, for 4180 bytes.
  /// </summary>
  public byte[] Bytes(){using var stream=new MemoryStream();using var writer=new BinaryWriter(stream);writer.Write(Entry);writer.Write(Current);foreach(var word in Stack)writer.Write(word);for(int i=0;i<16;i++)writer.Write(0xdeadfaceU);writer.Write(Height);writer.Write(LocalBase);writer.Write(Mode);writer.Write((ushort)0);return stream.ToArray();}
 }

 /// <summary>
 /// State 0 runs, 1 has a kill pending, and 2 is idle; new lines start idle. Time advances by Rate
 /// after each step that leaves the line alive, and Previous keeps the prior Time.
 /// </summary>
 public sealed class OriginalMscTaskLine{public readonly OriginalMscTaskFrame Frame=new OriginalMscTaskFrame();public int State=2;public bool Permanent;public float Rate=1,Previous,Time;}
 // Multi-line MSC task scheduler: up to 32 lines, line 0 permanent and bound
 // to the program's init entry, with bind, kill and active-query controls.
 public sealed class OriginalMscTasks{
  public readonly OriginalMscProgram Program;public readonly OriginalMscTaskLine[] Lines;
  public readonly int[] Globals=new int[2048];public readonly List<uint> Trace=new List<uint>();
  // Every syscall is reported to ObserveSyscall with its number, arguments
  // and returned value.
  public Func<int,uint[],uint> WorldSyscall;public Action<int,uint[],uint> ObserveSyscall;
  /// <summary>
  /// Invoked before each instruction executes, with the frame and the instruction's address.
  /// </summary>
  public Action<OriginalMscTaskFrame,uint> InstructionBoundary;
  /// <summary>
  /// CurrentTask is the line being stepped and decides which kills TaskSyscall allows; LastResult
  /// is the value the last Execute returned.
  /// </summary>
  public int CurrentTask,LastResult;
  /// <summary>
  /// Non-null only while Step is running a line, which rejects a reentrant Step.
  /// </summary>
  OriginalMscTaskFrame executing;
  static InvalidDataException Error(string t)=>new InvalidDataException("Original MSC task: "+t);
  static float F(float v)=>BitConverter.ToSingle(BitConverter.GetBytes(v),0);
  public OriginalMscTasks(OriginalMscProgram program,int lines){
   if(lines<1||lines>32)throw Error("line count");Program=program;Lines=new OriginalMscTaskLine[lines];for(int i=0;i<lines;i++)Lines[i]=new OriginalMscTaskLine();Lines[0].Permanent=true;Lines[0].State=0;
   var bytes=program.Bytes;uint init=bytes[20]|(uint)bytes[21]<<8|(uint)bytes[22]<<16|(uint)bytes[23]<<24;if(init!=0)Bind(0,init,new uint[0]);
  }
  /// <summary>
  /// Height is bounds-checked on both sides because the stack is a fixed array.
  /// </summary>
  static void Push(OriginalMscTaskFrame f,int v){if(f.Height<0||f.Height>=1024)throw Error("stack capacity");f.Stack[f.Height++]=v;}static int Pop(OriginalMscTaskFrame f){if(f.Height<=0||f.Height>1024)throw Error("stack underflow");return f.Stack[--f.Height];}
  static int Divide(int l,int r){if(r==0||(l==int.MinValue&&r==-1))throw Error("original IDIV trap");return l/r;}
  /// <summary>
  /// Same operator table as the scalar machine: remainder comes from Divide, shift counts are
  /// masked to five bits, and comparisons yield 1 or 0.
  /// </summary>
  static int Binary(int op,int l,int r)=>op switch{OriginalMscOpcodes.Plus=>l+r,OriginalMscOpcodes.Minus=>l-r,OriginalMscOpcodes.Multiply=>l*r,OriginalMscOpcodes.Divide=>Divide(l,r),OriginalMscOpcodes.Remainder=>l-Divide(l,r)*r,OriginalMscOpcodes.And=>l&r,OriginalMscOpcodes.Or=>l|r,OriginalMscOpcodes.IfEx=>l^r,OriginalMscOpcodes.LeftShift=>l<<(r&31),OriginalMscOpcodes.RightShift=>l>>(r&31),OriginalMscOpcodes.Equal=>l==r?1:0,OriginalMscOpcodes.NotEqual=>l!=r?1:0,OriginalMscOpcodes.Less=>l<r?1:0,OriginalMscOpcodes.LessEqual=>l<=r?1:0,OriginalMscOpcodes.Greater=>l>r?1:0,OriginalMscOpcodes.GreaterEqual=>l>=r?1:0,_=>throw Error("binary opcode")};
  /// <summary>
  /// Entries must be sorted, because the search picks the last entry at or below pc as the owning
  /// function. With entries 0x10 and 0x80, pc 0x90 gives ~2-1 = 1, and a pc below 0x10 throws.
  /// </summary>
  OriginalMscProgram.Instruction At(uint pc){int i=Array.BinarySearch(Program.Entries,pc);if(i<0)i=~i-1;if(i<0)throw Error("instruction address");return Program.At(i,pc);}
  /// <summary>
  /// Bit 0 of p[0] selects globals (bounded by 2048); otherwise the slot is p[1]+LocalBase in the
  /// frame stack (bounded by 1024). With LocalBase 10, p {0,3} reaches Stack[13].
  /// </summary>
  int Index(uint[] p,OriginalMscTaskFrame f){int i=checked((int)p[1]+((p[0]&1)==0?f.LocalBase:0));int limit=(p[0]&1)==0?1024:2048;if(i<0||i>=limit)throw Error("variable index");return i;}
  int Read(uint[] p,OriginalMscTaskFrame f){return (p[0]&1)!=0?Globals[Index(p,f)]:f.Stack[Index(p,f)];}
  void Write(uint[] p,OriginalMscTaskFrame f,int value){if((p[0]&1)==0)f.Stack[Index(p,f)]=value;else Globals[Index(p,f)]=value;}
  OriginalMscTaskLine Line(int index){if(index<0||index>=Lines.Length)throw Error("line index");return Lines[index];}
  // Binding address zero kills a non-permanent line.  A nonzero binding must
  // target a begin; its arguments and their count are pushed for that begin.
  public void Bind(int index,uint address,params uint[]args){OriginalMscTaskLine line=Line(index);if(address==0){if(!line.Permanent)line.State=1;return;}if(At(address).Op!=OriginalMscOpcodes.Begin)throw Error("binding must target original begin");OriginalMscTaskFrame f=line.Frame;f.ClearStack();f.Entry=address;f.Current=0;f.Mode=2;line.Previous=line.Time=0;line.State=0;foreach(var value in args)Push(f,unchecked((int)value));Push(f,args.Length);}
  /// <summary>
  /// a[0] picks the operation; an empty argument list and unknown operations return 0.
  /// </summary>
  public uint TaskSyscall(uint[] a){if(a.Length==0)return 0;switch(a[0]){
   case 0:{if(a.Length<3)throw Error("SYS2 bind extent");int i=unchecked((int)a[1]);if(i!=0){uint[]args=new uint[a.Length-3];Array.Copy(a,3,args,0,args.Length);Bind(i,a[2],args);Line(i).Previous=Line(i).Time=0;}return 0;}
   case 1:{int i=unchecked((int)(a.Length==1?(uint)CurrentTask:a[1]));if(i!=0&&(CurrentTask==0||CurrentTask==i)&&!Line(i).Permanent)Line(i).State=1;return 0;}
   // Active query: returns 1 only when the line's State is 0.
   case 2:{if(a.Length<2)throw Error("SYS2 active extent");return Line(unchecked((int)a[1])).State==0?1u:0u;}
   case 3:return unchecked((uint)CurrentTask);default:return 0;}
  }
  // One scan over the requested active lines.  A killed line ends and loses
  // its entry; a line still alive advances Previous/Time by Rate in float.
  public void Step(params int[] tasks){
   // Trace covers the whole scan. A kill requested during a line's own run takes effect after
   // Execute returns: State becomes 2, Entry is cleared and the clocks reset. A line killed by
   // another line keeps State 1 and is skipped until it is bound again. Surviving lines advance
   // their clocks: Time 0 with Rate 1 becomes Previous 0, Time 1.
   if(executing!=null)throw Error("reentrant driver");Trace.Clear();foreach(int task in tasks){var line=Line(task);if(line.State!=0)continue;CurrentTask=task;executing=line.Frame;try{LastResult=Execute(line.Frame);}finally{executing=null;}if(!line.Permanent&&line.State==1){line.State=2;line.Frame.Entry=0;line.Previous=line.Time=0;}if(line.State!=2){line.Previous=line.Time;line.Time=F(line.Time+line.Rate);}}
  }
  /// <summary>
  /// Interprets from Entry until the outermost End or Return, a kill, or a NewCall, and returns the
  /// final result. result is declared outside the loop, so it carries over from one instruction to
  /// the next.
  /// </summary>
  int Execute(OriginalMscTaskFrame f){
   if(f.Entry==0)return 0;uint pc=f.Entry;int result=0;const int limit=1000000;for(int step=0;;step++){if(step>=limit)throw Error("instruction budget");var i=At(pc);f.Current=pc;Trace.Add(pc);InstructionBoundary?.Invoke(f,pc);pc=i.Next;var p=i.Parameters;bool end=false,jump=false,abort=false,push=i.Push;switch(i.Op){
    case 0:break;
    // Begin needs room for its locals and may declare no more parameters than locals.
    case OriginalMscOpcodes.Begin:{int count=unchecked((int)p[0]),local=unchecked((int)p[1]);if(f.Height+local>=1024)throw Error("begin capacity");if(count>local)throw Error("begin declaration");
      // Mode 0 (plain entry): Height rises by the local count, and those slots are zeroed.
      if(f.Mode==0){f.Height+=local;for(int k=0;k<local;k++)f.Stack[f.LocalBase+k]=0;}
      else if(f.Mode==1){int actual=Pop(f),height=f.Height;if(actual<0)throw Error("negative argument count");if(actual>local){int extra=actual-local;height=extra>=height?0:height-extra;actual=local;}f.Height=height-actual+local;for(int k=Math.Min(actual,count);k<local;k++)f.Stack[f.LocalBase+k]=0;}
      else if(f.Mode==2||f.Mode==3){Line(CurrentTask).Previous=Line(CurrentTask).Time=0;int actual=Pop(f),source=f.Height-actual;if(actual<0||source<0||actual>=1024)throw Error("transfer arguments");for(int k=0;k<actual;k++)f.Stack[k]=f.Stack[source+k];f.Height=local;f.LocalBase=0;for(int k=Math.Min(actual,count);k<local;k++)f.Stack[k]=0;}
      else throw Error("unported begin mode");f.Mode=0;break;}
    // After the switch, End drops the current locals by setting Height to LocalBase. At Height 0
    // the run returns; otherwise pc, LocalBase and the push flag are popped from the Try frame,
    // and the result is pushed if the Call or its Try asked for it.
    case OriginalMscOpcodes.End:result=0;end=true;break;
    case OriginalMscOpcodes.Return:pc=i.Address;result=0;end=true;break;
    case OriginalMscOpcodes.ReturnExpression:pc=i.Address;result=Pop(f);end=true;break;
    // Kills clear the whole frame stack but leave Entry and State unchanged.
    case OriginalMscOpcodes.KillReturn:pc=i.Address;result=Pop(f);abort=true;break;
    case OriginalMscOpcodes.KillSelf:pc=i.Address;result=0;abort=true;break;
    // These unconditional jumps also make the target the result.
    case 4:case 5:case OriginalMscOpcodes.Jump:result=unchecked((int)p[0]);pc=p[0];break;
    case OriginalMscOpcodes.Integer:case OriginalMscOpcodes.PackedInteger:result=unchecked((int)p[0]);break;
    case OriginalMscOpcodes.Read:result=Read(p,f);break;
    case OriginalMscOpcodes.Increment:case OriginalMscOpcodes.Decrement:{int old=Read(p,f);Write(p,f,old+(i.Op==OriginalMscOpcodes.Increment?1:-1));result=old;break;}
    case OriginalMscOpcodes.Assign:result=Pop(f);Write(p,f,result);break;
    case OriginalMscOpcodes.Plus:case OriginalMscOpcodes.Minus:case OriginalMscOpcodes.Multiply:case OriginalMscOpcodes.Divide:case OriginalMscOpcodes.Remainder:case OriginalMscOpcodes.And:case OriginalMscOpcodes.Or:case OriginalMscOpcodes.IfEx:case OriginalMscOpcodes.LeftShift:case OriginalMscOpcodes.RightShift:case OriginalMscOpcodes.Equal:case OriginalMscOpcodes.NotEqual:case OriginalMscOpcodes.Less:case OriginalMscOpcodes.LessEqual:case OriginalMscOpcodes.Greater:case OriginalMscOpcodes.GreaterEqual:{int r=Pop(f),l=Pop(f);result=Binary(i.Op,l,r);break;}
    case OriginalMscOpcodes.AssignPlus:case OriginalMscOpcodes.AssignMinus:case OriginalMscOpcodes.AssignMultiply:case OriginalMscOpcodes.AssignDivide:case OriginalMscOpcodes.AssignRemainder:case OriginalMscOpcodes.AssignAnd:case OriginalMscOpcodes.AssignOr:case OriginalMscOpcodes.AssignIfEx:{int r=Pop(f),l=Read(p,f);result=Binary((new[]{14,15,16,17,18,22,23,25})[i.Op-29],l,r);Write(p,f,result);break;}
    case OriginalMscOpcodes.Negation:result=-Pop(f);break;
    case OriginalMscOpcodes.Invert:result=~Pop(f);break;
    case OriginalMscOpcodes.Not:result=Pop(f)==0?1:0;break;
    // Arguments keep their push order. Number 2 goes to TaskSyscall, and ObserveSyscall sees every
    // syscall after it returns.
    case OriginalMscOpcodes.Syscall:{uint count=p[0];int sid=unchecked((int)p[1]);uint[]args=new uint[count];for(int k=unchecked((int)count)-1;k>=0;k--)args[k]=unchecked((uint)Pop(f));uint value;if(sid==2)value=TaskSyscall(args);else{if(WorldSyscall==null)throw Error("missing world SYS "+sid);value=WorldSyscall(sid,args);}result=unchecked((int)value);ObserveSyscall?.Invoke(sid,args,value);if(f.Mode==4)throw Error("source callback aborted frame (mode4)");break;}
    // Pushes the return frame that End later pops in reverse order: the push flag, the caller's
    // LocalBase and the continuation address. push is cleared so nothing else is pushed.
    case OriginalMscOpcodes.Try:Push(f,i.Push?1:0);Push(f,f.LocalBase);result=unchecked((int)p[0]);Push(f,result);push=false;break;
    case OriginalMscOpcodes.Call:
    case OriginalMscOpcodes.NewCall:
    // Pops the target, and the p[0] arguments already on the stack become the callee's first
    // locals, with the count pushed for Begin. Call continues into the target with Mode 1.
    // ProcedureCall sets Entry and Mode 3 and continues. NewCall sets Entry and Mode 2 and
    // returns, leaving the stack so the next Step starts there.
    case OriginalMscOpcodes.ProcedureCall:{result=Pop(f);uint target=unchecked((uint)result);if(At(target).Op!=OriginalMscOpcodes.Begin)throw Error("call target begin");f.LocalBase=f.Height-unchecked((int)p[0]);if(f.LocalBase<0)throw Error("call argument extent");Push(f,unchecked((int)p[0]));push=false;if(i.Op==OriginalMscOpcodes.Call){f.Mode=1;pc=target;}else{f.Entry=target;f.Mode=unchecked((ushort)(i.Op==OriginalMscOpcodes.ProcedureCall?3:2));if(i.Op==OriginalMscOpcodes.ProcedureCall)pc=target;else jump=true;}break;}
    // Pushes the result left over from the previous instruction.
    case OriginalMscOpcodes.Not2:Push(f,result);break;
    case OriginalMscOpcodes.Pop:result=Pop(f);break;
    // The target becomes the result whether or not the branch is taken.
    case OriginalMscOpcodes.JumpIfNot:case OriginalMscOpcodes.JumpIf:result=unchecked((int)p[0]);if((Pop(f)!=0)==(i.Op==OriginalMscOpcodes.JumpIf))pc=p[0];break;
    default:throw Error("unported opcode 0x"+i.Op.ToString("x")+" at 0x"+i.Address.ToString("x"));
   }if(jump)return result;if(abort){f.ClearStack();return result;}if(end){f.Height=f.LocalBase;if(f.Height==0)return result;pc=unchecked((uint)Pop(f));f.LocalBase=Pop(f);int dst=Pop(f);push|=dst!=0;}if(push)Push(f,result);}
  }
 }
 /// <summary>
 /// Replays scripted task transactions against a 9-line scheduler and writes a result file.
 /// </summary>
 public static class PortableMscTaskProof{
  /// <summary>
  /// Snapshot layout: all 2048 globals, then for each line its State, Permanent, Rate, Previous,
  /// Time and 4180-byte frame.
  /// </summary>
  static void State(BinaryWriter w,OriginalMscTasks vm){foreach(var g in vm.Globals)w.Write(g);foreach(var line in vm.Lines){w.Write(line.State);w.Write(line.Permanent);w.Write(line.Rate);w.Write(line.Previous);w.Write(line.Time);w.Write(line.Frame.Bytes());}}
  /// <summary>
  /// Input begins with the magic HWEWTSK1, version 1, the program length and bytes, and then the
  /// transaction count.
  /// </summary>
  public static int Run(string input,string output){using var r=new BinaryReader(File.OpenRead(input));using var w=new BinaryWriter(File.Create(output));if(System.Text.Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWTSK1"||r.ReadInt32()!=1)throw new InvalidDataException("MSC task input");int pc=r.ReadInt32();var pc_bytes=r.ReadBytes(pc);if(pc_bytes.Length!=pc)throw new EndOfStreamException();var vm=new OriginalMscTasks(new OriginalMscProgram(pc_bytes),9);int t=r.ReadInt32();
   w.Write(System.Text.Encoding.ASCII.GetBytes("HWEWTSR1"));w.Write(1);w.Write(t);
   for(int tt=0;tt<t;tt++){
    // Each transaction first writes the listed globals (index, value), then applies its bindings,
    // in that order.
    int globals=r.ReadInt32();for(int i=0;i<globals;i++)vm.Globals[r.ReadInt32()]=r.ReadInt32();
    int bindings=r.ReadInt32();for(int i=0;i<bindings;i++){int line=r.ReadInt32();uint address=r.ReadUInt32();int count=r.ReadInt32();uint[] args=new uint[count];for(int k=0;k<count;k++)args[k]=r.ReadUInt32();vm.Bind(line,address,args);}
    int active=r.ReadInt32();int[] tasks=new int[active];for(int i=0;i<active;i++)tasks[i]=r.ReadInt32();
    // Scripted return values for world syscalls, consumed in order during this transaction;
    // running out, or leaving any unused, throws.
    int returns=r.ReadInt32();var available=new uint[returns];for(int i=0;i<returns;i++)available[i]=r.ReadUInt32();int cursor=0;
    var calls=new List<uint[]>();
    vm.WorldSyscall=(sid,a)=>{if(cursor>=available.Length)throw new InvalidDataException("Task SYS oracle exhausted transaction="+tt+" sid="+sid+" args="+string.Join(",",a));return available[cursor++];};
    // Each row holds the syscall number, the calling line and the returned value, followed by the
    // arguments.
    vm.ObserveSyscall=(sid,a,value)=>{var row=new uint[a.Length+3];row[0]=unchecked((uint)sid);row[1]=unchecked((uint)vm.CurrentTask);row[2]=value;Array.Copy(a,0,row,3,a.Length);calls.Add(row);};
    // State is written before and after the Step so each transaction records its effect.
    w.Write(tt);State(w,vm);vm.Step(tasks);if(cursor!=available.Length)throw new InvalidDataException("Task unconsumed SYS oracle transaction="+tt);State(w,vm);w.Write(vm.CurrentTask);
    w.Write(calls.Count);foreach(var row in calls){w.Write(row.Length);foreach(var word in row)w.Write(word);}
    w.Write(vm.Trace.Count);foreach(var v in vm.Trace)w.Write(v);
   }
   // Trailing bytes are rejected; on success the method returns the transaction count.
   if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("MSC task input EOF");return t;}
 }
}
