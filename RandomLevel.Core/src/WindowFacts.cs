/*
 * Judges whether an open expedition window still shows a pass's target. WindowFacts carries the two
 * rundown keys and three comparisons worked out by the caller, and from them derives whether each
 * key was read and whether both agree. WindowIdentityPolicy.Decide then checks place first, then a
 * key conflict, then object or layout, and returns a WindowIdentity with one of its reason
 * strings.
 */
using System;

namespace RandomLevel.Core
{
    /// <summary>
    /// What is known about an open expedition window compared with the target of a pass.
    /// </summary>
    public readonly struct WindowFacts
    {
        public readonly string WindowKey;
        public readonly string TargetKey;

        /// <summary>The window stands on the target's own tier/index.</summary>
        public readonly bool SamePlace;

        /// <summary>The level the window is drawing has the target's own layout.</summary>
        public readonly bool SameLayout;

        /// <summary>The window holds the same row object as the target.</summary>
        public readonly bool SameObject;

        public WindowFacts(string windowKey, string targetKey, bool samePlace, bool sameLayout, bool sameObject)
        {
            WindowKey = windowKey;
            TargetKey = targetKey;
            SamePlace = samePlace;
            SameLayout = sameLayout;
            SameObject = sameObject;
        }

        /// <summary>
        /// A null or empty key counts as unread, so it can neither agree nor conflict.
        /// </summary>
        public bool WindowKeyKnown { get { return !string.IsNullOrEmpty(WindowKey); } }

        public bool TargetKeyKnown { get { return !string.IsNullOrEmpty(TargetKey); } }

        /// <summary>Both keys were read and they name the same rundown.</summary>
        public bool KeysAgree
        {
            get
            {
                return WindowKeyKnown && TargetKeyKnown
                    && string.Equals(WindowKey, TargetKey, StringComparison.Ordinal);
            }
        }
    }

    /// <summary>
    /// Whether an open expedition window is still showing the target of a pass.
    ///
    ///   1. Same place — the window is on the target's tier and index, or it is a mismatch.
    ///   2. The rundown keys must not disagree when both are read.
    ///   3. With agreeing keys, the window must also hold the target's row object or layout;
    ///      without readable keys, the row object decides and the layout alone leaves it undecided.
    /// </summary>
    public static class WindowIdentityPolicy
    {
        public const string ReasonMatchKey = "same slot and the window's rundown key agrees";
        public const string ReasonMatchObject = "same slot and the window holds the target's own row object";
        public const string ReasonKeyConflict = "the window's rundown key names another rundown";
        public const string ReasonPlace = "the window shows another tier/index";
        public const string ReasonOtherLevel = "the window shows another level at the same tier/index";
        public const string ReasonUndecided = "the window's rundown key is not readable and the row object is not proven";

        /// <summary>
        /// reason is always set to one of the Reason constants, matching the verdict returned.
        /// </summary>
        public static WindowIdentity Decide(WindowFacts facts, out string reason)
        {
            if (!facts.SamePlace)
            {
                reason = ReasonPlace;
                return WindowIdentity.Mismatch;
            }

            // A conflict needs both keys read; with one key unread, the decision falls through to
            // the object and layout checks.
            if (facts.WindowKeyKnown && facts.TargetKeyKnown && !facts.KeysAgree)
            {
                reason = ReasonKeyConflict;
                return WindowIdentity.Mismatch;
            }

            // Agreeing keys alone are not enough: without the same object or layout, the result is
            // Undecided.
            if (facts.KeysAgree)
            {
                if (facts.SameObject || facts.SameLayout)
                {
                    reason = ReasonMatchKey;
                    return WindowIdentity.Match;
                }

                reason = ReasonUndecided;
                return WindowIdentity.Undecided;
            }

            // From here at least one key is unread, so only the row object can prove a match.
            if (facts.SameObject)
            {
                reason = ReasonMatchObject;
                return WindowIdentity.Match;
            }

            if (facts.SameLayout)
            {
                reason = ReasonUndecided;
                return WindowIdentity.Undecided;
            }

            // Same place, but neither object nor layout matches, so another level is shown there.
            reason = ReasonOtherLevel;
            return WindowIdentity.Mismatch;
        }
    }
}
