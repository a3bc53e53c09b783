/*
 * Keeps one hidden, scene-surviving Unity object whose per-frame Update drives a static tick
 * routine. Each tick first runs queued background work, then refreshes the listing, confirmations
 * and feedback, each step guarded on its own. It then does two checks gated by unscaled time: a
 * game-state comparison that requests a refresh on change, and layout maintenance. Install must
 * run before ticks come from this object; Uninstall and Reset clear the timers and the remembered
 * state.
 */
using System;
using Il2CppInterop.Runtime.Injection;
using RandomLevel.Core;
using UnityEngine;

namespace SelroTra.RandomLevel;

/// <summary>
/// The MonoBehaviour that drives the main-thread pump. It is registered in IL2CPP and
/// driven by plain Unity message delivery; its <c>Update()</c> ticks the pump once per frame.
/// </summary>
public sealed class MainThreadPump : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop wraps native objects through this pointer constructor, so an injected type
    /// needs it.
    /// </summary>
    public MainThreadPump(IntPtr pointer) : base(pointer) { }

    private void Update() => Pump.Tick();
}

/// <summary>
/// The main-thread pump. It drains the main-thread queue, rebuilds the listing when a
/// request is pending, and on a timer watches the game state and the listing layout.
///
/// The pump owns its own host GameObject (hideFlags HideAndDontSave, DontDestroyOnLoad),
/// so it runs on every page and survives scene loads.
/// </summary>
internal static class Pump
{
    /// <summary>
    /// 0.5 seconds gives two checks per second.
    /// </summary>
    internal const float MonitorIntervalSeconds = 0.5f;
    internal const float MaintainIntervalSeconds = 0.5f;

    private static GameObject? _host;
    private static bool _independent;
    private static float _nextMonitor;
    private static float _nextLayout;
    /// <summary>
    /// Guards _last, which holds no reading until the first successful probe.
    /// </summary>
    private static bool _hasLast;
    private static EntryState _last;

    internal static bool Independent => _independent;

    /// <summary>
    /// Creates the standalone host. Idempotent. On failure the pump stays page-dependent
    /// and is logged - a page-dependent pump is not silent.
    /// </summary>
    internal static bool Install()
    {
        // A second call after success returns at once, so it never makes a second host.
        if (_independent)
        {
            return true;
        }

        try
        {
            // Registration has to come before AddComponent, or the injected type cannot be added.
            ClassInjector.RegisterTypeInIl2Cpp<MainThreadPump>();

            _host = new GameObject("SelroTra.RandomLevel.Pump");
            _host.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(_host);
            _host.AddComponent<MainThreadPump>();

            _independent = true;
            // Clearing _hasLast makes the first state reading after install always request a
            // refresh.
            _hasLast = false;
            Plugin.LogInfo("main-thread pump installed: one DontDestroyOnLoad MonoBehaviour, independent of any page's Update");
            return true;
        }
        catch (Exception ex)
        {
            _independent = false;
            // Removes a half-built host so a failed install leaves nothing behind, and ignores
            // errors during that cleanup.
            try
            {
                if (_host != null)
                {
                    UnityEngine.Object.Destroy(_host);
                }
            }
            catch (Exception)
            {
                // nothing to unwind
            }

            _host = null;
            Plugin.WarnOnce("pump-install", ex);
            Plugin.LogWarning("the independent main-thread pump could not be created (" + ex.GetType().Name
                + "); the CM_PageBase.Update hook stays as the only tick, host migration is then only noticed on the next page event or game-state event");
            return false;
        }
    }

    internal static void Uninstall()
    {
        try
        {
            if (_host != null)
            {
                UnityEngine.Object.Destroy(_host);
            }
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("pump-uninstall", ex);
        }

        _host = null;
        _independent = false;
        // Zeroed deadlines are at or below unscaledTime, so both timed checks run on the next
        // tick.
        Reset();
    }

    internal static void Reset()
    {
        _hasLast = false;
        _nextMonitor = 0f;
        _nextLayout = 0f;
    }

    /// <summary>
    /// One pump beat, on the main thread, wherever it ran from. Draining always happens;
    /// monitoring and the layout check are time-gated inside.
    /// </summary>
    internal static void Tick()
    {
        // Each later step has its own try/catch, so one failing step doesn't skip the steps after
        // it.
        MainThreadQueue.Drain();

        // Rebuild whenever a request is pending.
        try
        {
            Entries.RefreshIfDirty();
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("pump-refresh", ex);
        }

        // A press confirmation can resolve at any time.
        try
        {
            Picker.PollConfirmation();
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("pump-confirm", ex);
        }

        // Feedback messages are ticked here.
        try
        {
            Entries.TickFeedback();
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("pump-feedback", ex);
        }

        MonitorState();
        CheckLayout();
    }

    private static void MonitorState()
    {
        // Unscaled time keeps the checks running when timeScale is zero.
        float now = UnityEngine.Time.unscaledTime;
        if (now < _nextMonitor)
        {
            return;
        }

        // The next deadline counts from now, not from the missed one, so a long stall yields one
        // check, not a burst: a tick at 10.3 sets 10.8.
        _nextMonitor = now + MonitorIntervalSeconds;
        EntryState state;
        try
        {
            state = GameStateProbe.Read();
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("pump-monitor", ex);
            // A failed read leaves _last unchanged; the next attempt comes after the interval.
            return;
        }

        // Only phase, lobby and host role are compared; if IsMaster flips, as in host migration, a
        // refresh is requested.
        if (_hasLast && _last.Phase == state.Phase && _last.InLobby == state.InLobby && _last.IsMaster == state.IsMaster)
        {
            return;
        }

        _hasLast = true;
        _last = state;
        Entries.RequestRefresh("state monitor: " + state);
    }

    private static void CheckLayout()
    {
        float now = UnityEngine.Time.unscaledTime;
        if (now < _nextLayout)
        {
            return;
        }

        // Same now-based rescheduling as the monitor, so maintenance runs at most twice a second.
        _nextLayout = now + MaintainIntervalSeconds;
        try
        {
            Entries.Maintain();
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("pump-maintain", ex);
        }
    }
}
