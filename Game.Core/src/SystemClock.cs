/*
 * Supplies IClock time by reading the machine's UTC clock.
 */
using System;

namespace Game.Core
{
    public sealed class SystemClock : IClock
    {
        public DateTime UtcNow { get { return DateTime.UtcNow; } }
    }
}
