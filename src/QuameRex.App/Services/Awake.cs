/*
 * Keeps the system and display awake while set by calling SetThreadExecutionState. It remembers
 * the last request, so repeating the same value makes no call.
 */
using System;
using System.Runtime.InteropServices;

namespace QuameRex.App.Services;

/// <summary>Wake lock: while set, keeps the system and the display on.</summary>
public static class Awake
{
    [Flags]
    private enum State : uint { Continuous = 0x80000000, System = 1, Display = 2 }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(State state);

    private static bool on;

    public static void Set(bool keep)
    {
        if (keep == on) return;
        on = keep;
        // Passing Continuous alone clears the system and display requirements that an earlier call
        // set.
        SetThreadExecutionState(keep
            ? State.Continuous | State.System | State.Display
            : State.Continuous);
    }
}
