/*
 * Lets any thread add actions through a concurrent queue; Drain, called from the pump on the main
 * thread, runs them in FIFO order.
 */
using System;
using System.Collections.Concurrent;

namespace SelroTra.RandomLevel;

/// <summary>
/// Hand-off from background threads to the main thread. UI rebuilds and observer
/// lifetime touch Unity objects, which are main-thread only.
/// </summary>
internal static class MainThreadQueue
{
    private static readonly ConcurrentQueue<Action> Pending = new();

    internal static void Enqueue(Action action)
    {
        // Null actions are dropped so Drain never has to check.
        if (action == null)
        {
            return;
        }

        Pending.Enqueue(action);
    }

    /// <summary>
    /// Runs queued work, at most eight actions per call; the rest waits for a later
    /// frame. Deliberately bounded so a burst cannot hold the main thread. A failing
    /// action is reported, not silent.
    /// </summary>
    internal static void Drain()
    {
        // With 20 actions queued, three calls run 8, 8 and 4.
        const int MaxThisFrame = 8;
        for (int i = 0; i < MaxThisFrame; i++)
        {
            if (!Pending.TryDequeue(out Action? action))
            {
                return;
            }

            try
            {
                action();
            }
            catch (Exception ex)
            {
                // The failing action is dropped and the loop goes on with the next one.
                Plugin.WarnOnce("main-thread", ex);
            }
        }
    }
}
