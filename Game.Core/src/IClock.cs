/*
 * Abstracts the current UTC time behind a replaceable interface.
 */
using System;

namespace Game.Core
{
    public interface IClock
    {
        DateTime UtcNow { get; }
    }
}
