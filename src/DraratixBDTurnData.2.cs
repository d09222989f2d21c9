using System.Linq;
using UnityEngine;

namespace EvsaVel.Stage3Preview;

public static partial class DraratixBDTurnData
{
    private static partial class CasesFixture
    {
        /// <summary>
        /// The plainest working form, not recorded data: 16 grounded cases so Cases[13..15] exist,
        /// each one still row facing +Z.
        /// </summary>
        static CasesFixture() { Value = Enumerable.Range(0, 16).Select(_ => new Case { rows = new[] { new Row { state = new int[0], forward = Vector3.forward, velocity = Vector3.zero } } }).ToArray(); }
    }
}
