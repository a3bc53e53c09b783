/*
 * Chooses which of two observed native anchors the entry attaches to, and says whether the
 * existing entry object must be rebuilt. Pick first prefers the only slot that both exists and is
 * visible. When both are shown, it prefers the only interactable one, and otherwise it falls back
 * to the primary. NeedsRebuild is true as soon as any one of its four conditions fails.
 */
namespace RandomLevel.Core;

/// <summary>One add-on entry's anchor, as observed; <see cref="Exists"/> false = absent slot.</summary>
public readonly struct AnchorCandidate
{
    public readonly bool Exists;
    public readonly bool Visible;
    public readonly bool Interactable;
    public readonly bool NativeVisible;

    public AnchorCandidate(bool exists, bool visible, bool interactable, bool nativeVisible = false)
    {
        Exists = exists;
        Visible = visible;
        Interactable = interactable;
        NativeVisible = nativeVisible;
    }

    public static AnchorCandidate Missing => new AnchorCandidate(false, false, false);
}

/// <summary>
/// Which of the two independent native anchors (RundownEntry primary, Matchmake
/// secondary) the detector hangs the entry on.
/// </summary>
public static class EntryAnchor
{
    /// <summary>
    /// Returns the slot the entry should attach to, or <see cref="AnchorSlot.None"/>.
    /// </summary>
    public static AnchorSlot Pick(AnchorCandidate primary, AnchorCandidate secondary)
    {
        // A slot counts as shown only if it exists and is visible; the Missing candidate is never
        // shown.
        bool primaryShown = primary.Exists && primary.Visible;
        bool secondaryShown = secondary.Exists && secondary.Visible;

        // Exactly one slot is shown, so it wins regardless of interactability. Example: primary
        // exists but is hidden and secondary is shown, which gives Secondary.
        if (primaryShown != secondaryShown)
        {
            return !primaryShown ? AnchorSlot.Secondary : AnchorSlot.Primary;
        }

        // Neither slot is shown, so there is nothing to attach to.
        if (!primaryShown && !secondaryShown)
        {
            return AnchorSlot.None;
        }

        // Both displayed: the live row is the one the player can press.
        bool primaryLive = primary.Interactable;
        bool secondaryLive = secondary.Interactable;
        if (primaryLive != secondaryLive)
        {
            return !primaryLive ? AnchorSlot.Secondary : AnchorSlot.Primary;
        }

        // Both are shown and they tie (both pressable or both locked), so the primary wins.
        return AnchorSlot.Primary;
    }

    /// <summary>
    /// Whether the current entry object must be rebuilt against this anchor.
    /// </summary>
    public static bool NeedsRebuild(bool hasEntry, bool alive, bool sameAnchor, bool sameParent)
    {
        // A missing entry, a dead object, a different anchor or a different parent each forces a
        // rebuild on its own.
        return !hasEntry || !alive || !sameAnchor || !sameParent;
    }
}
