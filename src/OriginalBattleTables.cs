/*
 * Builds a lookup from (bank, index) to a value by running program entries 20 and 1023 in a
 * one-task VM whose only permitted syscall, SYS 1, calls Register. Query then serves those values
 * to other VMs, such as DraratixMoonDrift's SYS 0 handler. Register and Query both require the
 * 0x00010001 opcode and a fixed argument count, and the constructor requires exactly 18 distinct
 * keys.
 */
using System.Collections.Generic;
using System.IO;

namespace EvsaVel.Stage3Preview
{
public sealed class OriginalBattleTables
{
    public int Count { get { return values.Count; } }

    private static ulong Key(uint bank, uint index)
    {
        // The bank goes in the high 32 bits and the index in the low 32 bits, so bank 2 with index
        // 5 gives 0x0000000200000005.
        return ((ulong)bank << 32) | index;
    }

    public uint Register(uint[] a)
    {
        if (a.Length != 4 || a[0] != 0x00010001U)
            throw new InvalidDataException("Battle table registration extent/opcode");
        // Registering the same bank and index again overwrites the earlier value, so it does not
        // raise Count.
        values[Key(a[1], a[2])] = a[3];
        return 0;
    }

    public uint Query(params uint[] a)
    {
        if (a.Length != 3 || a[0] != 0x00010001U)
            throw new InvalidDataException("Battle table query extent/opcode");
        uint result;
        // A missing key throws rather than returning 0.
        if (!values.TryGetValue(Key(a[1], a[2]), out result))
            throw new InvalidDataException("Unregistered battle table " + a[1] + "/" + a[2]);
        return result;
    }

    readonly Dictionary<ulong, uint> values = new Dictionary<ulong, uint>();

    public OriginalBattleTables(OriginalMscProgram program)
    {
        // Headless initialization for the two source entries that register
        // battle tables through SYS 1.
        var vm = new OriginalMscTasks(program, 1);
        vm.WorldSyscall = delegate(int sid, uint[] a)
        {
            if (sid == 1) return Register(a);
            throw new InvalidDataException("Unexpected battle table initialization SYS " + sid);
        };
        foreach (int id in new[] { 20, 1023 })
        {
            // Both entries run once, one after the other, on task 0 of the same VM.
            vm.Bind(0, program.Entries[id]);
            vm.Step(new int[] { 0 });
        }
        if (Count != 18) throw new InvalidDataException("Source battle table initialization count");
    }
}
}
