/*
 * Hands out level ids from a shuffled queue that holds one round of the pool. Next rebuilds the
 * queue when the pool's signature changes and reshuffles a full round when the queue runs out. It
 * skips ids in the recent-avoid set and steps past the previous pick. Requeue and RequeueDeferred
 * put an id back at the front or the back of the queue. The queue, the pool signature and the last
 * pick are the state shared across calls.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RandomLevel.Core;

// Shuffle-bag selection: every level on the pool is offered once before anything repeats, so the
// player cannot out-wait the random roll.
public sealed class ShuffleBag
{
    private readonly Random _random;
    private readonly List<string> _queue = new List<string>();
    /// <summary>
    /// It starts empty, which no Signature output ever equals, so the first Next always rebuilds
    /// and a fresh bag matches no pool.
    /// </summary>
    private string _poolSignature = string.Empty;

    private string _last;

    public ShuffleBag()
        : this(Environment.TickCount)
    {
    }

    public ShuffleBag(int seed)
    {
        _random = new Random(seed);
    }

    // The id this bag produced most recently.
    public string Last => _last;

    public int Remaining => _queue.Count;

    // Whether the pool handed in matches the pool this bag was built for. A pool change rebuilds
    // the bag.
    public bool Matches(IReadOnlyList<string> pool)
    {
        return Signature(pool) == _poolSignature;
    }

    // Puts an id back at the front of the queue when the caller could not actually use it.
    public void Requeue(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return;
        }

        // Removing every copy first keeps the id in the queue only once; clearing _last stops the
        // repeat guard in Next from pushing it away again.
        _queue.RemoveAll(entry => string.Equals(entry, id, StringComparison.Ordinal));
        _queue.Insert(0, id);
        if (string.Equals(_last, id, StringComparison.Ordinal))
        {
            _last = null;
        }
    }

    // Sends a skipped id to the back of the current round instead of the front, so it is not
    // handed out again before the rest of the round has been offered.
    public void RequeueDeferred(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return;
        }

        _queue.RemoveAll(entry => string.Equals(entry, id, StringComparison.Ordinal));
        _queue.Add(id);
        if (string.Equals(_last, id, StringComparison.Ordinal))
        {
            _last = null;
        }
    }

    // Pool is the ids eligible right now, recent the avoid window (most recent first),
    // avoidWindow the number of recent entries to exclude. When every queued id is avoided, the
    // front of the queue is taken anyway.
    public string Next(IReadOnlyList<string> pool, IReadOnlyList<string> recent, int avoidWindow, bool avoidRepeats)
    {
        if (pool == null || pool.Count == 0)
        {
            return null;
        }

        string signature = Signature(pool);
        if (signature != _poolSignature)
        {
            _poolSignature = signature;
            _queue.Clear();
            _last = null;
        }

        HashSet<string> avoid = BuildAvoidSet(pool, recent, avoidWindow, avoidRepeats);
        if (_queue.Count == 0)
        {
            Refill(pool, avoidRepeats);
        }

        // Queue order is the shuffled order, so the first entry that is not avoided is itself a
        // random pick.
        int pick = 0;
        for (int i = 0; i < _queue.Count; i++)
        {
            if (avoid.Contains(_queue[i]))
            {
                continue;
            }

            pick = i;
            break;
        }

        string chosen = _queue[pick];
        _queue.RemoveAt(pick);
        // If the pick repeats the previous id, the next entry that is not avoided is taken
        // instead. The repeat goes to the back of the round, so it is still offered later.
        if (avoidRepeats && pool.Count > 1 && chosen == _last && _queue.Count > 0)
        {
            int alternative = 0;
            for (int i = 0; i < _queue.Count; i++)
            {
                if (avoid.Contains(_queue[i]))
                {
                    continue;
                }

                alternative = i;
                break;
            }

            string replacement = _queue[alternative];
            _queue.RemoveAt(alternative);
            _queue.Add(chosen);
            chosen = replacement;
        }

        _last = chosen;
        return chosen;
    }

    private void Refill(IReadOnlyList<string> pool, bool avoidRepeats)
    {
        _queue.Clear();
        for (int i = 0; i < pool.Count; i++)
        {
            _queue.Add(pool[i]);
        }

        // This is a Fisher-Yates shuffle: each position, from the end down, swaps with a uniformly
        // chosen index at or before it.
        for (int i = _queue.Count - 1; i > 0; i--)
        {
            int swap = _random.Next(i + 1);
            string held = _queue[i];
            _queue[i] = _queue[swap];
            _queue[swap] = held;
        }

        // _last survives a refill within the same pool. This step swaps a repeat at the front with
        // a random later slot, so a new round does not open with the id that ended the previous
        // one.
        if (avoidRepeats && _queue.Count > 1 && _last != null && _queue[0] == _last)
        {
            int exchange = 1 + _random.Next(_queue.Count - 1);
            string held = _queue[0];
            _queue[0] = _queue[exchange];
            _queue[exchange] = held;
        }
    }

    private static HashSet<string> BuildAvoidSet(IReadOnlyList<string> pool, IReadOnlyList<string> recent, int avoidWindow, bool avoidRepeats)
    {
        var avoid = new HashSet<string>(StringComparer.Ordinal);
        if (!avoidRepeats || recent == null || pool == null || avoidWindow <= 0)
        {
            return avoid;
        }

        if (pool.Count < 2)
        {
            return avoid;
        }

        // The window is capped so that at least two ids stay pickable once the pool has three or
        // more. Example: pool 5, window 4 and six recent gives min(4, 6, 3), so the three most
        // recent are avoided. A pool of 2 avoids just one.
        int ceiling = pool.Count >= 3 ? pool.Count - 2 : 1;
        int count = Math.Min(Math.Min(avoidWindow, recent.Count), ceiling);
        for (int i = 0; i < count; i++)
        {
            if (recent[i] != null)
            {
                avoid.Add(recent[i]);
            }
        }

        return avoid;
    }

    private static string Signature(IReadOnlyList<string> pool)
    {
        var builder = new StringBuilder();
        // The count prefix and the separators make the signature depend on both membership and
        // order, so the same ids in another order rebuild the bag.
        builder.Append(pool.Count);
        for (int i = 0; i < pool.Count; i++)
        {
            builder.Append('|').Append(pool[i]);
        }

        return builder.ToString();
    }
}
