/*
 * Parses a compiled script image: it checks a 48-byte header, reads a table of function entry
 * addresses, and decodes instructions on demand. Addresses are offsets into a code area that
 * starts at byte 48. Callers map an address to a function index with FunctionAt, then decode
 * instructions inside that function with At, which caches each decoded instruction by address.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Security.Cryptography;
namespace EvsaVel.Stage3Preview {
public sealed class OriginalMscProgram {
  public sealed class Instruction {
    public uint Address,Next;public int Op;public bool Push;public uint[] Parameters;
  }
  static readonly string[] Formats={"",null,"HH","","I","I","","","","","I","BH","","H","","","","","","","BH","BH","","","","","","","BH","BH","BH","BH","BH","BH","BH","BH","BH","","","","","","","","B","BB","I","B","B","B","","","I","I","I",null,"B","B","","","","","","BH","BH","BH","BH","BH","BH","BH","","","","","","","",""};
  public readonly byte[] Bytes;public readonly uint[] Entries,Ends,FileTableEntries;public readonly string SHA256;
  readonly Dictionary<uint,Instruction> instructions=new Dictionary<uint,Instruction>();
  readonly Dictionary<uint,int> functions=new Dictionary<uint,int>();
  static InvalidDataException Error(string text){return new InvalidDataException("Original MSC: "+text);}
  /// <summary>
  /// Header fields are little-endian, unlike instruction operands.
  /// </summary>
  static uint LE32(byte[] b,int i){if(i<0||i>b.Length-4)throw Error("header extent");return b[i]|(uint)b[i+1]<<8|(uint)b[i+2]<<16|(uint)b[i+3]<<24;}
  public OriginalMscProgram(byte[] bytes){
    Bytes=(byte[])bytes.Clone();byte[] magic={178,172,188,186,230,144,50,1};
    if(bytes.Length<48)throw Error("short header");for(int i=0;i<magic.Length;i++)if(bytes[i]!=magic[i])throw Error("magic");
    // The entry table starts at the end of the code area rounded up to 16 bytes. Example: a code
    // length of 100 ends at byte 148, so the table starts at 160.
    uint code=LE32(bytes,16),count=LE32(bytes,24);long table=((long)code+48+15)&~15;if(count==0||count>65536||table+(long)count*4>bytes.Length||(long)code+48>bytes.Length)throw Error("entry table extent");
    // Entries are first checked in file order for range and duplicates, using the function map as
    // a seen-set, and then sorted. The map is then rebuilt with sorted indices. Each function ends
    // where the next sorted entry begins, and the last one ends at the code length.
    // FileTableEntries keeps the file order.
    Entries=new uint[(int)count];Ends=new uint[(int)count];for(int i=0;i<(long)count;i++){Entries[i]=LE32(bytes,(int)table+i*4);if(Entries[i]>=code||functions.ContainsKey(Entries[i]))throw Error("function entry");functions.Add(Entries[i],i);}FileTableEntries=(uint[])Entries.Clone();Array.Sort(Entries);functions.Clear();for(int i=0;i<(long)count;i++){functions.Add(Entries[i],i);Ends[i]=i+1<(long)count?Entries[i+1]:code;}
    using(var hash=System.Security.Cryptography.SHA256.Create())SHA256=string.Concat(hash.ComputeHash(Bytes).Select(b=>b.ToString("x2")));
  }
  public int FunctionAt(uint address){int r;if(!functions.TryGetValue(address,out r))throw Error("unresolved function 0x"+address.ToString("x"));return r;}
  public Instruction At(int function,uint address){
    // Function ranges are disjoint, so the cache can key on the address alone.
    if(function<0||function>=Entries.Length||address<Entries[function]||address>=Ends[function])throw Error("instruction outside function");Instruction cached;if(instructions.TryGetValue(address,out cached))return cached;
    // The low seven bits of the first byte select the opcode and the high bit sets Push. The
    // checked conversion makes an oversize address throw instead of wrapping.
    int p=checked((int)address+48),code=Bytes[p++],op=code&127;if(op>=Formats.Length||Formats[op]==null)throw Error("unknown opcode 0x"+op.ToString("x"));string f=Formats[op];uint[] operands=new uint[f.Length];
    // Operands are read big-endian and may not run past the function's end. Example: an H operand
    // with bytes 0x01, 0x02 reads as 0x0102.
    for(int i=0;i<f.Length;i++){int width=f[i]=='B'?1:f[i]=='H'?2:4;if(p+width>Ends[function]+48)throw Error("operand extent");uint v=0;for(int n=0;n<width;n++)v=(v<<8)|Bytes[p++];operands[i]=v;}
    var inst=new Instruction{Address=address,Next=(uint)(p-48),Op=op,Push=(code&128)!=0,Parameters=operands};instructions.Add(address,inst);return inst;
  }
}
}
