using System;

namespace PelvaBex;

/// <summary>Runs cleanup and start hooks only when the toggle changes.</summary>
internal sealed class ToggleState
{
    private readonly Action<bool> transition;
    public bool Enabled { get; private set; }

    public ToggleState(bool initial, Action<bool> transition)
    {
        Enabled = initial;
        this.transition = transition;
    }

    public bool Set(bool next)
    {
        // Repeating the current value runs no hooks.
        if (next == Enabled) return false;
        // The hook runs before Enabled changes, so it still sees the old value. If the hook
        // throws, Enabled is left unchanged.
        transition(next);
        Enabled = next;
        return true;
    }
}
