/*
 * BandRange holds a start and an end position along the advance axis. Its constructor sets both
 * together and does not check their order.
 */
using RalnoNia.Debugging;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace RalnoNia.Text
{
    public struct BandRange
    {
        public float AdvanceStart;
        public float AdvanceEnd;

        public BandRange(float advanceStart, float advanceEnd)
        {
            AdvanceStart = advanceStart;
            AdvanceEnd = advanceEnd;
        }
    }
}
