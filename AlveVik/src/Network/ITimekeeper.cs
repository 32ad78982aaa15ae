/*
 * Interface supplying the current tick count, letting callers swap the clock.
 */
using System;

namespace AlveVik.Network
{
    /// <summary>
    /// Provides the current tick count
    /// </summary>
    public interface ITimekeeper
    {
        Int64 CurrentTick { get; }
    }
}
