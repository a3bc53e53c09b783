using System;
using System.Collections.Generic;
using CellMenu;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using RandomLevel.Core;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace SelroTra.RandomLevel;

// One native row in the menu. The button is not drawn: it is a clone of the anchor item, created
// under the anchor's own parent so the menu's layout owns the geometry, then rebound. The original
// item is never modified beyond a read.
//
// File structure (by region):
//   1. state fields and the Build factory
//   2. children of the clone parent: pointer capture, name-based reap, box maths, the ownership
//      query, the adoption of the anchor's geometry, and the settle tolerance
//   3. claim / press / visibility / liveness, and the feedback flash with its bounded
//      caption-write retry (CaptionWrite)
//   4. teardown: event unsubscribe + the single retire step
internal sealed class NativeEntry
{
    // ------------------------------------------------------------------ 1. state fields + factory

    internal EntryPoint Point;
    /// <summary>
    /// The game object name given to the clone; RemoveStaleCopies reaps by exactly this string, so
    /// a second Build with the same name under the same parent retires the first clone.
    /// </summary>
    internal string Name;
    internal string AnchorName = string.Empty;  // the anchor's name, captured at build time (diagnostics)
    internal CM_PageBase Page;
    internal CM_Item Item;
    /// <summary>
    /// The clone's RectTransform; null after Destroy, and the geometry methods return default or
    /// false while it is null.
    /// </summary>
    internal RectTransform Rect;
    /// <summary>
    /// The one collider left enabled on the clone; Build disables every other Collider2D under it.
    /// </summary>
    internal BoxCollider2D Hit;
    internal Transform Parent;
    /// <summary>
    /// Native pointer of Parent taken at build time, compared by IsSameParent; IntPtr.Zero when the
    /// transform could not be read.
    /// </summary>
    internal IntPtr ParentPointer;
    internal IntPtr AnchorPointer;  // the item the geometry was copied from (diagnostics)
    /// <summary>
    /// Held on the entry as well as handed to SetOnBtnPressCallback; Destroy drops it.
    /// </summary>
    internal Il2CppSystem.Action<int> PressDelegate;
    internal bool Bound;
    /// <summary>
    /// The last value passed to ApplyVisibility, used with _visibilityApplied to skip repeated
    /// calls.
    /// </summary>
    internal bool Visible;
    internal bool Blocked;
    internal bool HaveAsked;        // Asked is meaningful only after an adoption
    internal Box Asked;             // the box Adopt was asked for - the settle baseline
    /// <summary>
    /// A default value means no feedback is showing; Flash sets it and TickFeedback resets it once
    /// EntryFeedback reports it expired.
    /// </summary>
    internal FeedbackState Feedback;
    internal string AppliedText;    // the last caption write that was verified
    internal int CaptionIndex = -1; // the resolved caption slot of Item, -1 while unresolved

    /// <summary>
    /// Consecutive unverified writes of _captionText; passed to EntryFeedback.CaptionRetryAt to
    /// compute the next attempt time.
    /// </summary>
    private int _captionAttempts;
    /// <summary>
    /// Unscaled time before which WriteCaption returns without touching the item; 0 means write
    /// immediately.
    /// </summary>
    private float _captionRetryAt;
    /// <summary>
    /// The text the retry counters belong to; a different wanted text resets them.
    /// </summary>
    private string _captionText;
    /// <summary>
    /// False until the first ApplyVisibility, so that first call always applies, even when it asks
    /// for the default false.
    /// </summary>
    private bool _visibilityApplied;

    private const int NeighbourCap = 512;

    /// <summary>
    /// Returns null rather than throwing on every failure: a null page or anchor, an unreadable
    /// layer or parent, a clone that does not cast to CM_Item, or an exception midway, in which
    /// case the half-built clone is deactivated and destroyed.
    /// </summary>
    internal static NativeEntry Build(
        CM_PageBase page,
        EntryPoint point,
        CM_Item anchor,
        string name,
        string label)
    {
        if (page == null || anchor == null)
        {
            return null;
        }

        MainMenuGuiLayer layer = null;
        Transform parent = null;
        try
        {
            // Both native reads sit inside the try, so a failing access ends the build with a
            // one-time warning instead of propagating.
            layer = page.m_guiLayer;
            parent = anchor.transform.parent;
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("entry-anchor", ex);
            return null;
        }

        if (layer == null || parent == null)
        {
            return null;
        }

        CM_Item item = null;
        try
        {
            // A previous clone of ours may still carry our name under this parent.
            RemoveStaleCopies(page, parent, name);

            // The clone comes from the layer's AddRectComp with the anchor's game object as source
            // and the anchor's parent as parent; the result is cast back to CM_Item.
            RectTransformComp clone = layer.AddRectComp(
                anchor.gameObject,
                GuiAnchor.MiddleCenter,
                Vector2.zero,
                parent);
            item = clone == null ? null : clone.TryCast<CM_Item>();
            if (item == null)
            {
                Plugin.WarnOnce("entry-clone", new InvalidOperationException("clone is not a CM_Item"));
                return null;
            }

            item.gameObject.name = name;
            // A fresh ID from NextCellItemID, so the clone does not reuse the anchor's ID.
            item.ID = CM_PageBase.NextCellItemID();

            // Rebind for real: a fresh action the clone owns, so the anchor's own delegate is
            // neither invoked nor replaced.
            item.m_onBtnPress = new UnityEvent();
            // Clears the callbacks and hover effects carried over from the anchor, and turns off
            // the click blink.
            item.OnBtnPressCallback = null;
            item.OnBtnHoverChanged = null;
            item.m_showOnHover = null;
            item.m_alphaSpriteOnHover = false;
            item.m_alphaTextOnHover = false;
            item.m_clickBlink = false;

            RectTransform rectTrans = clone.RectTrans;
            if (rectTrans == null)
            {
                throw new InvalidOperationException("clone has no RectTransform");
            }

            // These keep the clone anchored to its parent's centre until Adopt copies the
            // anchor's geometry.
            rectTrans.anchorMin = rectTrans.anchorMax = rectTrans.pivot = new Vector2(0.5f, 0.5f);
            rectTrans.localRotation = Quaternion.identity;

            // Reuses the clone's BoxCollider2D or adds one; the loop then leaves only this
            // collider enabled among all Collider2D children, inactive ones included.
            BoxCollider2D hit = item.GetComponent<BoxCollider2D>();
            if (hit == null)
            {
                hit = item.gameObject.AddComponent<BoxCollider2D>();
            }

            foreach (Collider2D collider in item.GetComponentsInChildren<Collider2D>(true))
            {
                if (collider != null)
                {
                    collider.enabled = collider.Pointer == hit.Pointer;
                }
            }

            // A zero offset until Adopt sets the collider's real size and offset.
            hit.offset = Vector2.zero;
            hit.autoTiling = false;
            item.m_collider = hit;

            NativeEntry entry = new NativeEntry
            {
                Point = point,
                Name = name,
                Page = page,
                Item = item,
                Rect = rectTrans,
                Hit = hit,
                Parent = parent,
                ParentPointer = SafePointer(parent),
                AnchorPointer = SafeItemPointer(anchor),
                AnchorName = SafeObjectName(anchor),
            };

            // The managed lambda captures the entry and ignores the int argument; ConvertDelegate
            // turns it into an Il2Cpp Action<int> the native item can hold.
            entry.PressDelegate = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<int>>(
                (Action<int>)(_ => entry.InvokePress()));
            item.SetOnBtnPressCallback(entry.PressDelegate);
            entry.Bound = true;

            // If this first write is not verified, the retry state it leaves is picked up by later
            // TickFeedback calls.
            entry.WriteCaption(label);
            item.SetButtonEnabled(true);
            return entry;
        }
        catch (Exception ex)
        {
            // Any exception after the clone exists lands here; the clone is destroyed so no
            // half-bound copy stays under the parent.
            Plugin.WarnOnce("entry-build", ex);
            if (item != null)
            {
                DestroyObject(item);
            }

            return null;
        }
    }

    // -------------------------------------------------- 2. children of the clone parent: pointer capture,
    // name-based reap of a leftover clone, box maths, the ownership query, the adoption of the
    // anchor's geometry, and the settle tolerance

    internal static IntPtr SafePointer(Transform transform)
    {
        try
        {
            // IntPtr.Zero for a null transform or a throwing native read.
            return transform == null ? IntPtr.Zero : transform.Pointer;
        }
        catch (Exception)
        {
            return IntPtr.Zero;
        }
    }

    internal static IntPtr SafeItemPointer(CM_Item item)
    {
        try
        {
            // WasCollected is checked first, so a managed wrapper whose native object is gone
            // yields IntPtr.Zero rather than a stale pointer.
            return item == null || item.WasCollected ? IntPtr.Zero : item.Pointer;
        }
        catch (Exception)
        {
            return IntPtr.Zero;
        }
    }

    internal static string SafeObjectName(CM_Item item)
    {
        try
        {
            if (item == null || item.gameObject == null)
            {
                return string.Empty;
            }

            return item.gameObject.name ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    // Whether other is the parent this entry was cloned under; a missing transform matches only
    // an entry that has no parent either.
    internal bool IsSameParent(Transform other)
    {
        // Example: with other null or unreadable, the answer is true only for an entry whose
        // Parent is null; otherwise the two pointers must be equal.
        IntPtr pointer = SafePointer(other);
        if (pointer == IntPtr.Zero)
        {
            return Parent == null;
        }

        return pointer == ParentPointer;
    }

    // Whether this clone was built from this very anchor item; an unreadable anchor never is.
    internal bool IsAnchor(CM_Item anchor)
    {
        IntPtr pointer = SafeItemPointer(anchor);
        return pointer != IntPtr.Zero && pointer == AnchorPointer;
    }

    private void InvokePress()
    {
        try
        {
            // A throwing press handler is logged once under entry-press and is not passed back
            // into the native callback.
            Entries.OnPress(Point, this);
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("entry-press", ex);
        }
    }

    // Any child of the clone parent whose name is ours is a leftover from an earlier build.
    // Children are walked off a snapshot, never while they are being destroyed.
    private static void RemoveStaleCopies(CM_PageBase page, Transform parent, string name)
    {
        try
        {
            // RetireClone unparents each match, which shifts sibling indices; retiring child 2 of
            // 5 inside this loop would move the old child 3 to index 2 and skip it, so matches are
            // collected first.
            List<Transform> claimed = new List<Transform>(parent.childCount);
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child != null && child.name == name)
                {
                    claimed.Add(child);
                }
            }

            foreach (Transform child in claimed)
            {
                IntPtr pointer = IntPtr.Zero;
                Box inBox = default;
                try
                {
                    CM_Item stale = child.GetComponent<CM_Item>();
                    if (stale != null)
                    {
                        pointer = stale.Pointer;
                        // inBox stays default when the child carries no CM_Item.
                        inBox = BoxIn(stale.RectTrans, parent);
                    }
                }
                catch (Exception)
                {
                    // An unreadable item is still retired; its box only feeds the log line.
                }

                Plugin.LogInfo("removing a stale injected entry: " + name + " at " + inBox.ToString());
                // pointer stays IntPtr.Zero when no CM_Item was read, and RetireClone still
                // receives it.
                RetireClone(page, child, pointer);
            }
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("entry-stale", ex);
        }
    }

    // The target's four corners measured in the local frame of space and reduced to a box.
    // Default when either is missing or a native call throws.
    internal static Box BoxIn(RectTransform target, Transform space)
    {
        if (target == null || space == null)
        {
            return default;
        }

        try
        {
            // rect is in the target's local frame around its pivot; each corner goes to world
            // space through TransformPoint and then into space's frame, and z is dropped. Example:
            // a 100 by 40 rect with centred pivot, scale 1, no rotation, sitting at (10, 0) in
            // space gives corners (-40,-20), (60,-20), (60,20), (-40,20).
            Rect rect = target.rect;
            Vector3 bl = space.InverseTransformPoint(
                target.TransformPoint(new Vector3(rect.xMin, rect.yMin, 0f)));
            Vector3 br = space.InverseTransformPoint(
                target.TransformPoint(new Vector3(rect.xMax, rect.yMin, 0f)));
            Vector3 tr = space.InverseTransformPoint(
                target.TransformPoint(new Vector3(rect.xMax, rect.yMax, 0f)));
            Vector3 tl = space.InverseTransformPoint(
                target.TransformPoint(new Vector3(rect.xMin, rect.yMax, 0f)));
            return UiPlacement.FromCorners(
                new Point(bl.x, bl.y),
                new Point(br.x, br.y),
                new Point(tr.x, tr.y),
                new Point(tl.x, tl.y));
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("entry-box-in", ex);
            return default;
        }
    }

    // The clone's current frame, read back in its own parent's space. When the corner reading is
    // not usable, the frame is the rect's size centred on its local position.
    internal Box LocalBox()
    {
        if (Rect == null)
        {
            return default;
        }

        // With Parent null, BoxIn returns default; any result that is not IsUsable takes the
        // fallback below.
        Box frame = BoxIn(Rect, Parent);
        if (frame.IsUsable)
        {
            return frame;
        }

        // The fallback treats localPosition as the centre. Example: size 200 by 50 at local (10,
        // 20) gives (-90, -5, 110, 45).
        Vector2 size = Rect.rect.size;
        Vector3 position = Rect.localPosition;
        return new Box(
            position.x - size.x * 0.5f,
            position.y - size.y * 0.5f,
            position.x + size.x * 0.5f,
            position.y + size.y * 0.5f);
    }

    internal static ScanScope ScopeFor(Transform cloneParent, Transform pageHolder)
    {
        // Both pointers as 64-bit values; a missing or unreadable transform contributes 0.
        return new ScanScope(SafePointer(cloneParent).ToInt64(), SafePointer(pageHolder).ToInt64());
    }

    // The drawn items beside the clone, keyed by pointer, each with its box in the clone parent's
    // space: every CM_Item child of cloneParent except own's item, the skipped item and the
    // plugin's own names, at most NeighbourCap of them. Null when the parent cannot be read.
    internal static NeighbourSnapshot Capture(NativeEntry own, Transform cloneParent, Transform pageHolder,
        CM_Item skip, IReadOnlyList<string> ownNames)
    {
        if (cloneParent == null)
        {
            return null;
        }

        try
        {
            NeighbourSnapshot snapshot = new NeighbourSnapshot(ScopeFor(cloneParent, pageHolder));
            IntPtr ownPointer = own == null ? IntPtr.Zero : SafeItemPointer(own.Item);
            IntPtr skipPointer = SafeItemPointer(skip);
            for (int i = 0; i < cloneParent.childCount && snapshot.Count < NeighbourCap; i++)
            {
                Transform child = cloneParent.GetChild(i);
                CM_Item item = child == null ? null : child.GetComponent<CM_Item>();
                if (item == null || !item.gameObject.activeInHierarchy)
                {
                    continue;
                }

                IntPtr pointer = SafeItemPointer(item);
                if (pointer == IntPtr.Zero || pointer == ownPointer || pointer == skipPointer || IsOwnName(item, ownNames))
                {
                    continue;
                }

                snapshot.Add(pointer.ToInt64(), BoxIn(item.RectTrans, cloneParent));
            }

            return snapshot;
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("entry-capture", ex);
            return null;
        }
    }

    // Whether the item is one of this plugin's own objects, read from its name.
    private static bool IsOwnName(CM_Item item, IReadOnlyList<string> ownNames)
    {
        if (ownNames == null)
        {
            return false;
        }

        try
        {
            string name = item.gameObject.name;
            for (int i = 0; i < ownNames.Count; i++)
            {
                if (ownNames[i] != null && ownNames[i] == name)
                {
                    return true;
                }
            }
        }
        catch (Exception)
        {
            // An unreadable name is simply not ours.
        }

        return false;
    }

    // Copies the anchor's geometry into the clone, with the offset applied once: the offset is
    // taken from the clone parent's space into world space and added to the anchor's position.
    // Records the target box so the next box pass can tell a native layout settle from a
    // foreign write.
    internal bool Adopt(CM_Item anchor, Vector3 offset, Box target)
    {
        // On any false return Asked is left as it was, so StillWhereAsked keeps comparing against
        // the previous baseline.
        if (Rect == null || Parent == null || anchor == null)
        {
            return false;
        }

        RectTransform source = null;
        try
        {
            source = anchor.RectTrans;
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("entry-adopt-source", ex);
        }

        if (source == null)
        {
            return false;
        }

        try
        {
            Vector2 anchorMin = source.anchorMin;
            Vector2 anchorMax = source.anchorMax;
            Vector2 pivot = source.pivot;
            Vector2 sizeDelta = source.sizeDelta;

            // Anchors, pivot and size are copied before the position is set, because changing
            // anchors or pivot moves a RectTransform; setting the world position last makes it
            // final.
            Rect.anchorMin = anchorMin;
            Rect.anchorMax = anchorMax;
            Rect.pivot = pivot;
            Rect.sizeDelta = sizeDelta;

            Vector3 scale = source.localScale;
            Quaternion rotation = source.localRotation;
            Vector3 sourcePosition = source.position;

            Rect.localScale = scale;
            Rect.localRotation = rotation;

            // TransformVector applies the parent's rotation and scale but no translation. Example:
            // a parent with uniform scale 0.5 and offset (0, -60, 0) gives (0, -30, 0) in world
            // space; the anchor's z is kept and offset.z has no effect.
            Vector3 globalOffset = Parent.TransformVector(offset);
            Rect.position = new Vector3(
                sourcePosition.x + globalOffset.x,
                sourcePosition.y + globalOffset.y,
                sourcePosition.z);

            if (Hit != null)
            {
                BoxCollider2D sourceHit = null;
                try
                {
                    sourceHit = anchor.m_collider;
                }
                catch (Exception ex)
                {
                    Plugin.WarnOnce("entry-adopt-collider", ex);
                }

                // The anchor's collider is copied only when it sits on the anchor itself; a read
                // that fails falls back to the clone's own rect.
                bool colliderOnAnchor = false;
                try
                {
                    colliderOnAnchor = sourceHit != null
                        && sourceHit.gameObject != null
                        && SafePointer(sourceHit.transform) == SafePointer(anchor.transform);
                }
                catch (Exception)
                {
                    colliderOnAnchor = false;
                }

                if (colliderOnAnchor)
                {
                    // Only size and offset are copied; the collider component itself stays the
                    // clone's own.
                    Hit.size = sourceHit.size;
                    Hit.offset = sourceHit.offset;
                }
                else
                {
                    // No collider to copy: the hit box matches the clone's own rect (size and
                    // centre).
                    Rect frame = Rect.rect;
                    // Rect.rect.center is measured from the pivot, like a collider offset.
                    // Example: pivot (0, 0) and size 200 by 50 give offset (100, 25).
                    Hit.size = frame.size;
                    Hit.offset = frame.center;
                }
            }

            // The baseline is recorded only after every geometry write succeeded.
            Asked = target;
            HaveAsked = true;
            return true;
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("entry-adopt", ex);
            return false;
        }
    }

    // Whether the clone is still within half a unit of the box Adopt was asked for; true while
    // nothing was asked yet.
    internal bool StillWhereAsked(out Box live)
    {
        // live stays default when there is no rect or no baseline, and the method answers true.
        live = default;
        if (Rect == null || !HaveAsked)
        {
            return true;
        }

        live = LocalBox();
        return live.Near(Asked, 0.5f);
    }

    // -------------- 3. claim / press / visibility / liveness, and the feedback flash with its bounded caption-write retry (CaptionWrite)

    // The configured caption is written only while no feedback state is showing one.
    internal void SetLabel(string label)
    {
        if (Item == null)
        {
            return;
        }

        // During feedback the label is not written; when feedback expires, TickFeedback writes
        // Plugin.ButtonLabel's value, not the label passed here.
        if (Feedback.Active)
        {
            return;
        }

        WriteCaption(label);
    }

    // A result banner shown in the entry's own caption for the given number of seconds.
    internal void Flash(string text, float seconds = EntryFeedback.DefaultSeconds)
    {
        if (Item == null || string.IsNullOrEmpty(text))
        {
            return;
        }

        try
        {
            // ResetCaptionRetry covers flashing the same text twice, which WriteCaption alone
            // would treat as unchanged and leave backing off.
            Feedback = EntryFeedback.Start(text, Now(), seconds);
            ResetCaptionRetry();
            WriteCaption(text);
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("entry-feedback", ex);
        }
    }

    // Resolves the desired caption (the feedback text, or the configured label once the feedback
    // has expired) and writes it, subject to the bounded retry of WriteCaption.
    internal void TickFeedback()
    {
        float now = Now();
        // The caption is resolved with the same now that decides expiry, before Feedback is
        // cleared.
        string label = EntryFeedback.Resolve(Feedback, now, Plugin.ButtonLabel.Value);
        if (Feedback.Active && EntryFeedback.Expired(Feedback, now))
        {
            Feedback = default;
        }

        // Feedback bookkeeping runs before this check, so an entry without an item still expires
        // its feedback.
        if (Item == null)
        {
            return;
        }

        // A caption slot that does not read the desired text drops a stale AppliedText record
        // and is written; otherwise EntryFeedback.NeedsWrite decides.
        bool verified = CaptionReads(label);
        // Example: the wanted label is "A", the slot reads "B" and AppliedText is "B"; the record
        // is dropped and "A" is written. If AppliedText already equals "A" but the slot reads
        // something else, the record stays and the write still happens.
        if (!verified && AppliedText != null && !string.Equals(AppliedText, label, StringComparison.Ordinal))
        {
            AppliedText = null;
        }

        if (!verified || EntryFeedback.NeedsWrite(AppliedText, label))
        {
            WriteCaption(label);
        }
    }

    // Whether the resolved caption slot reads EXACTLY the wanted text. Failure (no resolved slot,
    // or the item or its texts unreadable) is reported as NOT verified so the caller writes.
    private bool CaptionReads(string text)
    {
        if (text == null)
        {
            return false;
        }

        if (CaptionIndex < 0)
        {
            // No resolved slot (no verified write yet): the write path arbitrates.
            return false;
        }

        string actual = ReadTextAt(Item, CaptionIndex);
        if (actual == null)
        {
            return false;
        }

        return string.Equals(actual, text, StringComparison.Ordinal);
    }

    // Writes the caption through the native item setter and confirms it by reading back the slot
    // resolved for this item (see ApplyLabel). A verified write records AppliedText and resets the
    // retry; a write that cannot be verified backs off through EntryFeedback.CaptionRetryAt and
    // logs once per item. No other TextMeshPro child is written.
    internal void WriteCaption(string text)
    {
        if (Item == null)
        {
            return;
        }

        // A null text is written as the empty string.
        string wanted = text ?? string.Empty;
        // A new wanted text clears the attempts and delay, so it is tried at once.
        if (!string.Equals(_captionText, wanted, StringComparison.Ordinal))
        {
            _captionText = wanted;
            ResetCaptionRetry();
        }

        float now = Now();
        // While backing off, the call returns without touching the item; repeated TickFeedback
        // calls reach this check and pass once the time is up.
        if (_captionRetryAt > now)
        {
            return;
        }

        try
        {
            // CaptionIndex goes by reference so ApplyLabel can bind the slot on the first verified
            // write.
            CaptionWrite result = ApplyLabel(Item, wanted, ref CaptionIndex);
            bool verified = result == CaptionWrite.Verified;

            // EntryFeedback decides how AppliedText moves on after this write.
            AppliedText = EntryFeedback.AdvanceApplied(AppliedText, wanted, verified);

            if (verified)
            {
                ResetCaptionRetry();
                return;
            }

            // Attempts count up for the current text only; a verified write or a new text resets
            // them to zero.
            _captionAttempts++;
            _captionRetryAt = EntryFeedback.CaptionRetryAt(_captionAttempts, now);
            // The log key carries the item's pointer in hex, so each item logs this line once.
            Plugin.LogInfoOnce(
                "caption-write-" + SafeItemPointer(Item).ToInt64().ToString("X"),
                "the caption write is not verified ('" + wanted + "', result="
                    + result.ToString() + ", caption index " + CaptionIndex.ToString()
                    + ", attempt " + _captionAttempts.ToString()
                    + "): AppliedText stays '" + (AppliedText ?? "<none>") + "', so it is retried ("
                    + (_captionAttempts <= EntryFeedback.MaxCaptionAttempts ? "0.25..1 s" : EntryFeedback.IdleRetrySeconds.ToString() + " s") + " apart, indefinitely);"
                    + " no other TextMeshPro child is written");
        }
        catch (Exception ex)
        {
            // An exception counts as an unverified attempt, and AppliedText is not advanced.
            _captionAttempts++;
            _captionRetryAt = EntryFeedback.CaptionRetryAt(_captionAttempts, Now());
            Plugin.WarnOnce("entry-label", ex);
        }
    }

    private void ResetCaptionRetry()
    {
        _captionAttempts = 0;
        _captionRetryAt = 0f;
    }

    private static float Now()
    {
        try
        {
            // Unscaled time does not depend on Time.timeScale, so feedback expiry and retry delays
            // keep running while game time is scaled.
            return UnityEngine.Time.unscaledTime;
        }
        catch (Exception)
        {
            return 0f;
        }
    }

    // Native caption write with a provable result: the item's texts are snapshotted before the
    // write, so a count of changed children or a read-back of one slot verifies it. Without a
    // readable text array the write is made but never counts as verified.
    private static CaptionWrite ApplyLabel(CM_Item item, string label, ref int captionIndex)
    {
        if (item == null)
        {
            return CaptionWrite.Failed;
        }

        string desired = label ?? string.Empty;
        // The snapshot must come before the setter; every later check compares against it.
        string[] before = SnapshotTexts(item);
        if (before == null)
        {
            // No array to verify against: plain bound write, but it never counts as verified -
            // the drop bookkeeping and the retry see a failure.
            try
            {
                item.SetText(desired);
            }
            catch (Exception ex)
            {
                Plugin.WarnOnce("caption-set", ex);
            }

            return CaptionWrite.Failed;
        }

        // An already resolved slot takes precedence over the item's text root.
        int rootIndex = captionIndex >= 0 ? captionIndex : RootCaptionIndex(item);

        // This call sits outside any try, so a throw here reaches WriteCaption's catch and counts
        // as an attempt.
        item.SetText(desired);

        // Verification order: (1) exactly one child's text changed to the desired text, and it
        // is not contradicted by the known slot; (2) the previously resolved slot reads back;
        // (3) several changed children and no slot: resolve nothing; (4) a direct write into
        // the slot, through the item setter and then on the text object itself.
        CountChangedTo(item, before, desired, out int changedIndex, out int changedCount);
        // Example: before ["Play", "Go", "x"], wanted "Roll", after ["Play", "Roll", "x"] gives
        // one change at index 1; it is bound when there is no known slot or the known slot is 1,
        // and falls through when the known slot is 2.
        if (changedCount == 1 && (rootIndex < 0 || changedIndex == rootIndex))
        {
            captionIndex = changedIndex;
            return CaptionWrite.Verified;
        }

        // This covers a write of text the slot already showed: nothing changed, the count is zero,
        // yet the slot reads the wanted text.
        if (captionIndex >= 0 && Matches(item, captionIndex, desired))
        {
            return CaptionWrite.Verified;
        }

        if (changedCount > 1 && rootIndex < 0)
        {
            // Several children read back the desired text and there is no slot to tell them
            // apart: no caption is bound to an arbitrary child.
            Plugin.LogInfoOnce(
                "caption-ambiguous-" + SafeItemPointer(item).ToInt64().ToString("X"),
                "the native setter changed " + changedCount.ToString()
                    + " text children at once and the item exposes no text root: no caption"
                    + " slot is bound blindly and the write is not counted ('" + desired + "')");
            return CaptionWrite.Failed;
        }

        // Nothing changed and no slot can be named, so the write cannot be proved.
        if (rootIndex < 0)
        {
            return CaptionWrite.Failed;
        }

        // Direct write of the resolved caption through the item-level setter, which takes a
        // child index and changes exactly this slot.
        item.SetText(desired, rootIndex);
        if (Matches(item, rootIndex, desired))
        {
            captionIndex = rootIndex;
            return CaptionWrite.Verified;
        }

        // The item-level setter did not take: write the TextMeshPro object of the slot directly;
        // changing only this property keeps every other child untouched.
        if (WriteTextAt(item, rootIndex, desired) && Matches(item, rootIndex, desired))
        {
            captionIndex = rootIndex;
            return CaptionWrite.Verified;
        }

        return CaptionWrite.Failed;
    }

    // The child index of the native text root ("m_textMeshRoot"), when the item resolves it to
    // one of its own texts. -1 when the root is absent or outside the item's own arrays.
    private static int RootCaptionIndex(CM_Item item)
    {
        try
        {
            // An unflagged item has no root to resolve.
            if (!item.m_hasTextMeshRoot)
            {
                return -1;
            }

            Transform root = item.m_textMeshRoot;
            if (root == null)
            {
                return -1;
            }

            TextMeshPro rootText = root.GetComponent<TextMeshPro>();
            if (rootText == null)
            {
                return -1;
            }

            Il2CppReferenceArray<TextMeshPro> texts = item.GetTexts();
            if (texts == null)
            {
                return -1;
            }

            // The root is matched to a child by native pointer identity, not by text content.
            IntPtr rootPointer = rootText.Pointer;
            for (int i = 0; i < texts.Length; i++)
            {
                if (texts[i] != null && texts[i].Pointer == rootPointer)
                {
                    return i;
                }
            }
        }
        catch (Exception)
        {
            // An unreadable root reference simply does not nominate a child.
        }

        return -1;
    }

    // Per-child text snapshot of the item at write time, or null when the array is unreadable.
    private static string[] SnapshotTexts(CM_Item item)
    {
        try
        {
            Il2CppReferenceArray<TextMeshPro> texts = item.GetTexts();
            // An empty array also returns null, so an item with no texts takes the unverified path
            // in ApplyLabel.
            if (texts == null || texts.Length == 0)
            {
                return null;
            }

            string[] snapshot = new string[texts.Length];
            for (int i = 0; i < texts.Length; i++)
            {
                // Null children keep a null entry, which keeps indices aligned with GetTexts.
                snapshot[i] = texts[i] == null ? null : texts[i].text;
            }

            return snapshot;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Count the children whose text changed by the setter: exactly one is this item's caption,
    // anything else is evidence against binding.
    private static void CountChangedTo(CM_Item item, string[] before, string wanted, out int index, out int count)
    {
        index = -1;
        count = 0;
        try
        {
            Il2CppReferenceArray<TextMeshPro> texts = item.GetTexts();
            if (texts == null)
            {
                return;
            }

            // Only indices present both before and after are compared; children added by the
            // setter are not counted.
            int comparable = Math.Min(texts.Length, before.Length);
            for (int i = 0; i < comparable; i++)
            {
                if (texts[i] == null)
                {
                    continue;
                }

                // A child counts only if it now reads the wanted text and did not before. Example:
                // before ["A", "B"], wanted "B", after ["B", "B"] counts index 0 only, so count is
                // 1.
                if (string.Equals(texts[i].text, wanted, StringComparison.Ordinal)
                    && !string.Equals(before[i], wanted, StringComparison.Ordinal))
                {
                    // index keeps the first changed child; count keeps growing past it.
                    if (index < 0)
                    {
                        index = i;
                    }

                    count++;
                }
            }
        }
        catch (Exception)
        {
            // Unreadable counts are zero: the fallback paths then cannot verify either.
        }
    }

    // The caption text at one child of the item, or null when it cannot be read (an unreadable
    // array, an out-of-range index, a collected child).
    private static string ReadTextAt(CM_Item item, int index)
    {
        try
        {
            Il2CppReferenceArray<TextMeshPro> texts = item.GetTexts();
            if (texts == null || index < 0 || index >= texts.Length)
            {
                return null;
            }

            TextMeshPro text = texts[index];
            return text == null ? null : text.text;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Whether one child of the item reads EXACTLY the wanted text - the post-write verification
    // on the child the write was bound to.
    private static bool Matches(CM_Item item, int index, string wanted)
    {
        // A null read never equals wanted, which ApplyLabel always passes as non-null.
        return string.Equals(ReadTextAt(item, index), wanted, StringComparison.Ordinal);
    }

    // Writes the text of the TextMeshPro object at one slot of THIS item; it changes exactly one
    // property of that object, so no other child is touched.
    private static bool WriteTextAt(CM_Item item, int index, string wanted)
    {
        try
        {
            Il2CppReferenceArray<TextMeshPro> texts = item.GetTexts();
            if (texts == null || index < 0 || index >= texts.Length)
            {
                return false;
            }

            TextMeshPro text = texts[index];
            if (text == null)
            {
                return false;
            }

            // Only the text property is assigned; the object is not re-enabled or re-laid out
            // here.
            text.text = wanted;
            return true;
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("caption-direct", ex);
            return false;
        }
    }

    internal void ApplyVisibility(bool visible)
    {
        if (Item == null)
        {
            return;
        }

        // After the first call, a repeat with the same value does nothing. Example: show, show,
        // hide applies twice.
        if (_visibilityApplied && Visible == visible)
        {
            return;
        }

        // State is recorded before the native calls, so a call that throws is not repeated by a
        // later call with the same value.
        _visibilityApplied = true;
        Visible = visible;
        try
        {
            // activeSelf is compared first, so SetActive runs only on a real change.
            if (Item.gameObject.activeSelf != visible)
            {
                Item.gameObject.SetActive(visible);
            }
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("entry-active", ex);
        }

        try
        {
            if (Hit != null)
            {
                // The collider follows visibility, so a hidden entry receives no pointer hits.
                Hit.enabled = visible;
            }
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("entry-collider", ex);
        }

        try
        {
            Item.SetButtonEnabled(visible);
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("entry-enabled", ex);
        }

        // A shown entry is registered with the page's cursor list; a hidden one is removed from
        // it, so no registration is left pointing at our object.
        try
        {
            if (visible)
            {
                CursorRegistry.EnsureRegistered(Page, this);
            }
            else
            {
                // Item.Pointer is read inside the try, so a collected item only logs a warning
                // here.
                CursorRegistry.Unregister(Page, Item.Pointer);
            }
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("entry-cursor", ex);
        }
    }

    // Liveness queries are the one place a destroyed native object is allowed to throw: they
    // answer false instead of erroring, so a caller can detect and rebuild.
    internal bool Alive()
    {
        try
        {
            // Unity's overloaded equality treats a destroyed object as null, so gameObject reads
            // null once the native object is gone.
            return Item != null && !Item.WasCollected && Item.gameObject != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // -------------- 4. teardown: event unsubscribe + the single retire step

    internal void Destroy()
    {
        // Locals are captured first because the fields are cleared below, while RetireClone still
        // needs the page, transform and pointer.
        CM_Item item = Item;
        CM_PageBase page = Page;
        IntPtr pointer = IntPtr.Zero;
        Transform clone = null;
        try
        {
            if (item != null)
            {
                pointer = item.Pointer;
                clone = item.transform;
            }
        }
        catch (Exception)
        {
            // A collected handle still exposes its retired pointer for registry cleanup.
        }

        // Fields are cleared before any native cleanup, so Alive answers false from here on even
        // if unbinding throws.
        Item = null;
        Rect = null;
        Hit = null;
        Page = null;
        Parent = null;
        Bound = false;
        AnchorPointer = IntPtr.Zero;
        AnchorName = string.Empty;
        Blocked = false;
        HaveAsked = false;
        ParentPointer = IntPtr.Zero;
        PressDelegate = null;

        try
        {
            if (item != null)
            {
                // The native delegates are cleared before destruction, so a press arriving before
                // the deferred destroy finds no callback.
                item.OnBtnPressCallback = null;
                item.OnBtnHoverChanged = null;
            }
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("entry-unbind", ex);
        }

        RetireClone(page, clone, pointer);
    }

    // Hide, detach and take the clone out of the registry FIRST - these are immediate, unlike
    // Destroy, which is deferred to the end of the frame. An un-parented item cannot shadow the
    // rebuild, which parents its new clone to the SAME transform.
    internal static void RetireClone(CM_PageBase page, Transform clone, IntPtr pointer)
    {
        if (clone != null)
        {
            try
            {
                // SetParent with false keeps the object's local values instead of recomputing them
                // for world space.
                clone.gameObject.SetActive(false);
                clone.SetParent(null, false);
            }
            catch (Exception ex)
            {
                Plugin.WarnOnce("entry-detach", ex);
            }
        }

        // Unregister is called even when clone is null, with whatever pointer the caller had,
        // possibly IntPtr.Zero.
        CursorRegistry.Unregister(page, pointer);

        try
        {
            if (clone != null)
            {
                UnityEngine.Object.Destroy(clone.gameObject);
            }
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("entry-destroy", ex);
        }
    }

    private static void DestroyObject(CM_Item item)
    {
        if (item == null)
        {
            return;
        }

        try
        {
            // Used only on Build's failure path; Build never registers the clone with the cursor
            // list, so unlike RetireClone there is no Unregister step.
            item.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(item.gameObject);
        }
        catch (Exception)
        {
            // Cleanup failures must not mask the build failure that preceded them.
        }
    }

    /// <summary>
    /// Failed covers every unproved outcome: no readable texts, ambiguous changes, no slot, or a
    /// write that did not read back.
    /// </summary>
    private enum CaptionWrite
    {
        Verified,
        Failed,
    }
}
