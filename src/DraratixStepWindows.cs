/*
 * Loads four step window bounds once from a binary file, a minimum and a maximum each for ground
 * and air, read in the order ground minimum, air minimum, ground maximum, air maximum.
 */
using System.IO;
using System.Text;
using UnityEngine;
namespace EvsaVel.Stage3Preview
{
public static class DraratixStepWindows
{
    public static int GroundMinimum,AirMinimum,GroundMaximum,AirMaximum;
    static bool loaded;
    public static void Load()
    {
        if(loaded)return;
        using(var r=new BinaryReader(File.OpenRead(Path.Combine(DraratixContent.Root,"original_step_windows.bin"))))
        {
            if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWSTEP01")throw new InvalidDataException("Step windows magic");
            GroundMinimum=r.ReadInt32();AirMinimum=r.ReadInt32();GroundMaximum=r.ReadInt32();AirMaximum=r.ReadInt32();
            // Minimums must be at least 1 and maximums no smaller than them. loaded is set only
            // after this check passes, so a throw leaves the next Load call to retry.
            if(GroundMinimum<1||AirMinimum<1||GroundMaximum<GroundMinimum||AirMaximum<AirMinimum||r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Step window bounds");
        }loaded=true;
    }
}
}
