/*
 * Chooses how to change the lobby's expedition to a row of a local rundown. It uses a native
 * change when the target's block is the loaded one, an explicit switch to the target block
 * otherwise, or a refusal. Decide checks five structural facts in order and refuses on the first
 * failure with a fixed reason, then picks the route by comparing the two block ids.
 */
namespace RandomLevel.Core;

/// <summary>Everything the switch route is allowed to consult, probed, never inferred.</summary>
/// <remarks>
/// Block id 0 means "not observed loaded".
/// </remarks>
public readonly struct LocalRundownFacts
{
    public readonly bool IsLocalKey;
    /// <summary>The target's key re-keys to the target's own block.</summary>
    public readonly bool KeyRoundTrips;
    /// <summary>An indexed row in the target's own block matches tier, index and layout.</summary>
    public readonly bool RowMatches;
    public readonly uint WantedLayout;
    public readonly uint LoadedBlockId;
    public readonly uint TargetBlockId;

    /// <summary>
    /// True when the loaded block IS the target block, so the native change route may be
    /// used unchanged.
    /// </summary>
    public bool NativeChangeArgumentMatches =>
        LoadedBlockId != 0 && LoadedBlockId == TargetBlockId;

    public LocalRundownFacts(bool isLocalKey, bool keyRoundTrips, bool rowMatches,
                             uint wantedLayout, uint loadedBlockId, uint targetBlockId)
    {
        IsLocalKey = isLocalKey;
        KeyRoundTrips = keyRoundTrips;
        RowMatches = rowMatches;
        WantedLayout = wantedLayout;
        LoadedBlockId = loadedBlockId;
        TargetBlockId = targetBlockId;
    }
}

/// <summary>
/// Which native call changes a local rundown's lobby registry: a change inside the
/// loaded block, an explicit switch to the target block, or a refusal.
/// </summary>
public static class LocalRundownSwitchPolicy
{
    public const string ReasonSameRundown = "loaded-block-native-change";
    public const string ReasonExplicitTargetBlock = "target-block-native-switch";
    public const string ReasonNotLocal = "target-is-not-a-local-rundown-block";
    public const string ReasonEmptyLayout = "target-has-no-level-layout (the drawn slot is empty)";
    public const string ReasonNoRoundTrip = "target-key-does-not-round-trip-to-its-block";
    public const string ReasonRowMismatch = "target-row-does-not-match-tier-index-layout";
    public const string ReasonNoLoadedBlock = "no-loaded-block-using-target-block";
    public const string ReasonNoTargetBlock = "the-target-block-id-is-unknown";

    /// <remarks>
    /// Every refusal is structural, so a later pick of the same row is refused the same
    /// way.
    /// </remarks>
    public static SwitchRoute Decide(LocalRundownFacts facts, out string reason)
    {
        if (!facts.IsLocalKey)
        {
            reason = ReasonNotLocal;
            return SwitchRoute.Refuse;
        }
        // Checked before the key round-trip, so an empty slot is reported as such even when the
        // key would also fail.
        if (facts.WantedLayout == 0)
        {
            reason = ReasonEmptyLayout;
            return SwitchRoute.Refuse;
        }
        if (!facts.KeyRoundTrips)
        {
            reason = ReasonNoRoundTrip;
            return SwitchRoute.Refuse;
        }
        if (!facts.RowMatches)
        {
            reason = ReasonRowMismatch;
            return SwitchRoute.Refuse;
        }
        // A zero target block refuses even after every row check passed, because the row checks
        // alone do not give a block to change to.
        if (facts.TargetBlockId == 0)
        {
            reason = ReasonNoTargetBlock;
            return SwitchRoute.Refuse;
        }

        // Reached only with a known target block, so this is true exactly when the loaded block
        // equals it.
        if (facts.NativeChangeArgumentMatches)
        {
            reason = ReasonSameRundown;
            return SwitchRoute.SameRundownChange;
        }

        // Example: loaded block 0 and target 12 give an explicit switch with the no-loaded-block
        // reason; loaded 7 and target 12 give the same route with the plain reason.
        reason = facts.LoadedBlockId == 0 ? ReasonNoLoadedBlock : ReasonExplicitTargetBlock;
        return SwitchRoute.ExplicitTargetBlock;
    }
}
