/*
 * Keeps one busy flag so a piece of work runs at most once at a time: Run claims the flag, runs
 * the body and releases it.
 */
using System;

namespace RandomLevel.Core;

// A single entry into a re-entrant piece of work, nothing more. A request that still runs has to
// refuse a second start instead of spinning up twice.
public sealed class PressGate
{
    private bool _busy;

    public bool Busy => _busy;

    // True when this call took the gate and the caller owns the matching Exit.
    public bool TryEnter()
    {
        if (_busy) return false;
        _busy = true;
        return true;
    }

    public void Exit() => _busy = false;

    // Runs the body under the gate and always releases it, including on a throw.
    public bool Run(Func<bool> body, out bool reentered)
    {
        reentered = false;
        if (!TryEnter())
        {
            // Run returns false both when refused and when the body itself returns false; only
            // this flag tells the two apart.
            reentered = true;
            return false;
        }
        try
        {
            return body();
        }
        finally
        {
            Exit();
        }
    }
}
