/*
 * Collects neighbour boxes keyed by row address under one scope and reduces them to an
 * order-independent signature string. It also tracks when one owner's placement must be redone.
 * PlacementWatch compares each anchor box and neighbour fingerprint with the last observation it
 * accepted. It returns a single action, and stores the new observation only when that action is
 * not None.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RandomLevel.Core;

/// <summary>
/// The owner's neighbour boxes as published by the host's scan, keyed by row address
/// and read under one binding scope.
/// </summary>
public sealed class NeighbourSnapshot
{
    /// <summary>
    /// Caches the Boxes view. It is cleared on every successful Add, so a read after an Add
    /// rebuilds it in dictionary order.
    /// </summary>
    private List<Box> _list;
    private readonly Dictionary<long, Box> _boxes = new Dictionary<long, Box>();

    public NeighbourSnapshot(ScanScope scope)
    {
        Scope = scope;
    }

    /// <summary>The binding range the rows below were read under.</summary>
    public ScanScope Scope { get; }

    public int Count => _boxes.Count;

    public IReadOnlyList<Box> Boxes
    {
        get
        {
            if (_list == null)
            {
                _list = new List<Box>(_boxes.Values);
            }
            return _list;
        }
    }

    /// <remarks>
    /// Keeps the first row seen for an address rather than letting a later read replace
    /// it; a zero key or an unusable box is ignored.
    /// </remarks>
    public bool Add(long key, Box box)
    {
        // Key 0 is rejected as no address. The first box for a key wins, and any later box for
        // that key returns false without replacing it.
        if (key == 0 || !box.IsUsable)
        {
            return false;
        }
        if (_boxes.ContainsKey(key))
        {
            return false;
        }
        _boxes[key] = box;
        _list = null;
        return true;
    }

    /// <summary>
    /// Order-normalised content with coordinates rounded to one decimal, so two
    /// snapshots of an unchanged configuration compare equal even when the game re-reads
    /// floating-point noise. Each entry carries its address.
    /// </summary>
    public string Signature()
    {
        var parts = new List<string>(_boxes.Count);
        foreach (KeyValuePair<long, Box> entry in _boxes)
        {
            Box box = entry.Value;
            // Key 255 is written as "FF". Coordinates that round to the same tenth, such as 1.04
            // and 0.96, give the same text.
            parts.Add(entry.Key.ToString("X") + "@" +
                      Round(box.Left) + "," + Round(box.Bottom) + "," +
                      Round(box.Right) + "," + Round(box.Top));
        }
        // Sorting the entry strings makes the signature independent of dictionary order.
        parts.Sort(StringComparer.Ordinal);

        var builder = new StringBuilder(parts.Count * 24);
        // The count prefix makes an empty snapshot's signature "0:" and not an empty string.
        builder.Append(_boxes.Count).Append(':');
        for (int i = 0; i < parts.Count; i++)
        {
            if (i > 0)
            {
                builder.Append(';');
            }
            builder.Append(parts[i]);
        }
        return builder.ToString();
    }

    private static string Round(float value) =>
        Math.Round(value, 1).ToString("0.0");
}

/// <summary>The native range that can bind this scan address, inherited from its level row.</summary>
public readonly struct ScanScope
{
    /// <summary>The primary block id of the owning level row.</summary>
    public readonly long Primary;
    /// <summary>Alternate range, 0 when only one is bound.</summary>
    public readonly long Secondary;

    public ScanScope(long primary, long secondary)
    {
        Primary = primary;
        // An alternate equal to the primary is stored as 0, so scopes built as (A, A) and (A, 0)
        // compare equal under SameAs.
        Secondary = secondary == primary ? 0 : secondary;
    }

    public bool IsEmpty => Primary == 0 && Secondary == 0;

    public bool Covers(long id)
    {
        // Id 0 is never covered, by any scope.
        if (id == 0)
        {
            return false;
        }
        return id == Primary || (Secondary != 0 && id == Secondary);
    }

    public bool SameAs(ScanScope other)
    {
        return Primary == other.Primary && Secondary == other.Secondary;
    }

    public override string ToString()
    {
        if (IsEmpty)
        {
            return "<empty>";
        }
        return "[" + Primary.ToString("X") +
               (Secondary != 0 ? "|" + Secondary.ToString("X") : string.Empty) + "]";
    }
}

/// <summary>
/// What the next scan pass should do about one owner's placement: place it the first
/// time, react when the anchor moved or the neighbours changed, and retry a blocked
/// placement once the interval elapsed.
/// </summary>
public sealed class PlacementWatch
{
    /// <summary>
    /// How much an anchor may have drifted and still count as the same anchor.
    /// </summary>
    public const float AnchorAbsoluteTolerance = 0.75f;
    public const float AnchorRelativeTolerance = 0.0025f;

    private readonly float _intervalSeconds;
    private bool _hasObservation;
    private Box _anchor;
    private float _nextRetry;
    private string _neighbours = string.Empty;

    public PlacementWatch(float intervalSeconds)
    {
        // An interval of 0.01 s or less falls back to 0.5 s.
        _intervalSeconds = intervalSeconds > 0.01f ? intervalSeconds : 0.5f;
    }

    /// <summary>Forgets the last observation, so the next one anchors.</summary>
    public void Forget()
    {
        _hasObservation = false;
        _neighbours = string.Empty;
        _anchor = default;
        _nextRetry = 0f;
    }

    public PlacementAction Observe(Box anchor, string neighbours, bool blocked, float now)
    {
        // An unusable anchor changes nothing, not even the stored observation or the retry time.
        if (!anchor.IsUsable)
        {
            return PlacementAction.None;
        }

        // A null fingerprint counts as empty, so null and "" never count as a neighbour change.
        string fingerprint = neighbours ?? string.Empty;

        PlacementAction action;
        // Priority runs from first observation, to anchor drift, to neighbour change, to blocked
        // retry; only the first that applies is reported.
        if (!_hasObservation)
        {
            action = PlacementAction.Place;
        }
        else if (!anchor.SameAs(_anchor, AnchorAbsoluteTolerance, AnchorRelativeTolerance))
        {
            action = PlacementAction.AnchorMoved;
        }
        else if (!string.Equals(fingerprint, _neighbours, StringComparison.Ordinal))
        {
            action = PlacementAction.NeighboursChanged;
        }
        else if (blocked && now >= _nextRetry)
        {
            // A blocked placement retries only after the interval. Example: interval 0.5 with the
            // last action at 3.0 gives None when blocked at 3.2, and RetryBlocked at 3.5.
            action = PlacementAction.RetryBlocked;
        }
        else
        {
            return PlacementAction.None;
        }

        // Every action other than None stores the new anchor and fingerprint and restarts the
        // retry clock. So an anchor move or a neighbour change also postpones the next blocked
        // retry.
        _hasObservation = true;
        _anchor = anchor;
        _neighbours = fingerprint;
        _nextRetry = now + _intervalSeconds;
        return action;
    }
}
