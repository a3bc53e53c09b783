/*
 * Finds free rectangles on screen for added controls next to existing ones, working on Box values
 * where a larger Y is higher, so "below" means a smaller Y. The small builders make a candidate
 * rect from an anchor, and the measuring helpers read a gap or row pitch off neighbouring rects.
 * Fits and Overlaps test a candidate against obstacles. The TrySlot probes step candidates away
 * from the anchor and report NotYet, Placed with the box, or Blocked. The FirstFree helpers always
 * hand back a box. Every method is stateless, takes its obstacle list as given and skips unusable
 * entries.
 */
using System;
using System.Collections.Generic;

namespace RandomLevel.Core
{
    /// <summary>
    /// Geometry for placing a clone next to native controls: request rects around an
    /// anchor and probes that step to the next slot free of obstacles.
    /// </summary>
    public static class UiPlacement
    {
        /// <summary>Gap used when placing a clone below native control rects.</summary>
        public const float Gap = 6f;

        /// <summary>Row pitch used when no usable pitch is given.</summary>
        public const float NativeRowPitch = 80f;

        /// <summary>Vertical safety padding when checking overlaps.</summary>
        public const float RowPadding = 4f;

        /// <summary>
        /// Builds the axis-aligned bounding box of four points given in any order; e.g. (0,0),
        /// (10,2), (8,12) and (-2,10) give Left -2, Bottom 0, Right 10, Top 12.
        /// </summary>
        public static Box FromCorners(Point a, Point b, Point c, Point d)
        {
            float minX = Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X));
            float maxX = Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X));
            float minY = Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y));
            float maxY = Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y));
            return new Box(minX, minY, maxX, maxY);
        }

        /// <summary>Initial request rect: the given height, one gap below the anchor's bottom edge.</summary>
        public static Box Below(Box anchor, float height, float gap)
        {
            // The sign of gap is ignored, and the box keeps the anchor's left and right; e.g.
            // anchor bottom 100, gap 6 and height 30 give top 94 and bottom 64.
            float top = anchor.Bottom - Math.Abs(gap);
            return new Box(anchor.Left, top - height, anchor.Right, top);
        }

        /// <summary>
        /// A rect of the given width and height, one gap right of the anchor and centred
        /// on the anchor's row.
        /// </summary>
        public static Box Right(Box anchor, float width, float height, float gap)
        {
            // Example: anchor right 200 and CenterY 50, with gap 6, width 40 and height 20, give
            // Left 206, Right 246, Bottom 40 and Top 60.
            float left = anchor.Right + Math.Abs(gap);
            float centerY = anchor.CenterY;
            return new Box(left, centerY - height * 0.5f, left + width, centerY + height * 0.5f);
        }

        /// <summary>
        /// The slot one gap right of the anchor: the given width, the anchor's own height.
        /// </summary>
        public static Box SlotRight(Box anchor, float width, float gap)
        {
            float left = anchor.Right + Math.Abs(gap);
            // Bottom and top are copied from the anchor, so the slot spans exactly the anchor's
            // row.
            return new Box(left, anchor.Bottom, left + width, anchor.Top);
        }

        /// <summary>
        /// The smallest gap between the anchor and a neighbour that does not overlap it and
        /// lies in the anchor's row or column. Returns <paramref name="fallback"/> when there
        /// is no such neighbour.
        /// </summary>
        public static float NativeGutter(Box anchor, IReadOnlyList<Box> others, float fallback)
        {
            if (!anchor.IsUsable || others == null) return fallback;

            float best = float.MaxValue;
            for (int i = 0; i < others.Count; i++)
            {
                Box o = others[i];
                // Overlapping neighbours are skipped, so a gap is only ever measured across empty
                // space.
                if (!o.IsUsable || Overlaps(anchor, o, 0.0f)) continue;
                // For a row neighbour, the smaller of both edge distances is taken, so the side it
                // stands on does not matter; e.g. anchor 0..10 and neighbour 16..26 give min(6,
                // 26) = 6.
                if (SameRow(anchor, o))
                {
                    // Horizontal neighbour, same row.
                    float gap = Math.Min(Math.Abs(o.Left - anchor.Right), Math.Abs(anchor.Left - o.Right));
                    // Gaps of 0.01 or less, i.e. touching edges, never count, so a flush neighbour
                    // cannot pull the result down to zero.
                    if (gap > 0.01f && gap < best) best = gap;
                }
                else if (SameColumn(anchor, o))
                {
                    // Vertical neighbour, same column.
                    float gap = Math.Min(Math.Abs(o.Bottom - anchor.Top), Math.Abs(anchor.Bottom - o.Top));
                    if (gap > 0.01f && gap < best) best = gap;
                }
            }
            // float.MaxValue left over means no row or column neighbour was found, so the fallback
            // is returned, just as for an unusable anchor or a null list.
            return best != float.MaxValue ? best : fallback;
        }

        /// <summary>
        /// The vertical spans must overlap by at least half the shorter height; e.g. spans 0..20
        /// and 8..28 overlap by 12, which is at least half of 20, so they share a row.
        /// </summary>
        public static bool SameRow(Box a, Box b)
        {
            if (!a.IsUsable || !b.IsUsable) return false;
            float overlap = Math.Min(a.Top, b.Top) - Math.Max(a.Bottom, b.Bottom);
            float height = Math.Min(a.Height, b.Height);
            return overlap > 0.0f && overlap >= height * 0.5f;
        }

        /// <summary>Translate a rect by the given offset.</summary>
        public static Box Shifted(Box anchor, float dx, float dy)
        {
            // Unlike the slot builders, the offsets keep their sign, so a negative dy moves the
            // box down.
            return new Box(anchor.Left + dx, anchor.Bottom + dy, anchor.Right + dx, anchor.Top + dy);
        }

        /// <summary>
        /// Horizontal counterpart of SameRow: the spans must overlap by at least half the narrower
        /// width.
        /// </summary>
        public static bool SameColumn(Box a, Box b)
        {
            if (!a.IsUsable || !b.IsUsable) return false;
            float overlap = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
            float width = Math.Min(a.Width, b.Width);
            return overlap > 0.0f && overlap >= width * 0.5f;
        }

        /// <summary>
        /// Smallest centre distance to a box below the anchor in its column. Native controls
        /// are not an evenly spaced list, so the caller should separately step over occupied rects.
        /// </summary>
        public static float RowPitch(Box anchor, IReadOnlyList<Box> column, float fallback)
        {
            if (!anchor.IsUsable || column == null) return fallback;
            float best = float.MaxValue;
            for (int i = 0; i < column.Count; i++)
            {
                Box o = column[i];
                if (!o.IsUsable) continue;
                if (!SameColumn(anchor, o)) continue;
                float delta = anchor.CenterY - o.CenterY;
                // A positive delta means the other centre is lower, so boxes at or above the
                // anchor are ignored, and so is the anchor itself if listed (delta 0); e.g. anchor
                // CenterY 500 with boxes at 420 and 340 gives 80.
                if (delta <= 0.0001f) continue;
                if (delta < best) best = delta;
            }
            return best != float.MaxValue ? best : fallback;
        }

        /// <summary>One column slot directly below the anchor — same width/left as the anchor.</summary>
        public static Box SlotBelow(Box anchor, float pitch)
        {
            // The slot keeps the anchor's size and drops by the pitch, sign ignored; e.g. anchor
            // 460..500 with pitch 80 gives 380..420.
            float drop = Math.Abs(pitch);
            return new Box(anchor.Left, anchor.Bottom - drop, anchor.Right, anchor.Top - drop);
        }

        /// <summary>One column slot directly above the anchor — same width/left as the anchor.</summary>
        public static Box SlotAbove(Box anchor, float pitch)
        {
            float rise = Math.Abs(pitch);
            return new Box(anchor.Left, anchor.Bottom + rise, anchor.Right, anchor.Top + rise);
        }

        /// <summary>
        /// Smallest centre distance to a box above the anchor in its column.
        /// </summary>
        public static float RowPitchAbove(Box anchor, IReadOnlyList<Box> column, float fallback)
        {
            if (!anchor.IsUsable || column == null) return fallback;
            float best = float.MaxValue;
            for (int i = 0; i < column.Count; i++)
            {
                Box o = column[i];
                if (!o.IsUsable) continue;
                if (!SameColumn(anchor, o)) continue;
                float delta = o.CenterY - anchor.CenterY;
                if (delta <= 0.0001f) continue;
                if (delta < best) best = delta;
            }
            return best != float.MaxValue ? best : fallback;
        }

        /// <summary>True when <paramref name="candidate"/> does not overlap any obstacle.</summary>
        public static bool Fits(Box candidate, IReadOnlyList<Box> obstacles, float padding)
        {
            // An unusable candidate never fits, and a null obstacle list always fits.
            if (!candidate.IsUsable) return false;
            if (obstacles == null) return true;
            for (int i = 0; i < obstacles.Count; i++)
            {
                if (!obstacles[i].IsUsable) continue;
                if (Overlaps(candidate, obstacles[i], padding)) return false;
            }
            return true;
        }

        /// <summary>
        /// Tries at most maxSlots slots one pitch apart under the anchor, and always at least one.
        /// A free slot is clamped vertically into the bounds, and it is placed only if its top
        /// stays at or below the anchor's bottom and it is still free. skipped counts every slot passed
        /// over, both blocked ones and ones rejected after clamping.
        /// </summary>
        public static SlotResult TrySlotBelow(
            Box anchor,
            float pitch,
            float padding,
            IReadOnlyList<Box> obstacles,
            int maxSlots,
            Box bounds,
            out Box placed,
            out int skipped)
        {
            placed = default(Box);
            skipped = 0;
            // The check comes before anything else, so placed stays default for an unusable
            // anchor.
            if (!anchor.IsUsable) return SlotResult.NotYet;
            float p = Math.Abs(pitch);
            // A zero or near-zero pitch falls back to NativeRowPitch (80).
            if (p <= 0.0001f) p = NativeRowPitch;

            Box candidate = SlotBelow(anchor, p);
            int slots = Math.Max(1, maxSlots);
            for (int i = 0; i < slots; i++)
            {
                if (Fits(candidate, obstacles, padding))
                {
                    Box clamped = ClampInto(candidate, bounds);
                    // Slots run under the anchor, so a box clamped back up onto it is no slot
                    // at all: the anchor belongs to the caller and is never overwritten.
                    if (clamped.Top <= anchor.Bottom + 0.001f && Fits(clamped, obstacles, padding))
                    {
                        placed = clamped;
                        return SlotResult.Placed;
                    }
                }
                // The next try is one more pitch below the unclamped candidate; e.g. anchor
                // 460..500 with pitch 80 tries 380..420, then 300..340.
                candidate = new Box(candidate.Left, candidate.Bottom - p, candidate.Right, candidate.Top - p);
                skipped++;
            }
            return SlotResult.Blocked;
        }

        /// <summary>
        /// SlotBelow's mirror image: slots step UP from the anchor.
        /// </summary>
        public static SlotResult TrySlotAbove(
            Box anchor,
            float pitch,
            float padding,
            IReadOnlyList<Box> obstacles,
            int maxSlots,
            Box bounds,
            out Box placed,
            out int skipped)
        {
            placed = default(Box);
            skipped = 0;
            if (!anchor.IsUsable) return SlotResult.NotYet;
            float p = Math.Abs(pitch);
            if (p <= 0.0001f) p = NativeRowPitch;

            // The first candidate sits one pitch above; e.g. anchor 460..500 with pitch 80 gives
            // 540..580, and each failed slot rises one more pitch.
            Box candidate = SlotAbove(anchor, p);
            int slots = Math.Max(1, maxSlots);
            for (int i = 0; i < slots; i++)
            {
                if (Fits(candidate, obstacles, padding))
                {
                    Box clamped = ClampInto(candidate, bounds);
                    // Slots run over the anchor, so a box clamped back down onto it is no
                    // slot at all: the anchor belongs to the caller and is never overwritten.
                    if (clamped.Bottom >= anchor.Top - 0.001f && Fits(clamped, obstacles, padding))
                    {
                        placed = clamped;
                        return SlotResult.Placed;
                    }
                }
                candidate = new Box(candidate.Left, candidate.Bottom + p, candidate.Right, candidate.Top + p);
                skipped++;
            }
            return SlotResult.Blocked;
        }

        /// <summary>
        /// <see cref="TrySlotBelow"/> and <see cref="TrySlotAbove"/> in one probe. Step N checks
        /// the slot N rows UP and then the slot N rows DOWN before step N+1, so the row, not the
        /// direction, decides. The two directions keep their own pitch.
        /// </summary>
        public static SlotResult TrySlotNear(
            Box anchor,
            float pitchAbove,
            float pitchBelow,
            float padding,
            IReadOnlyList<Box> obstacles,
            int maxAbove,
            int maxBelow,
            Box bounds,
            out Box placed,
            out int skipped,
            out int rowsUp)
        {
            placed = default(Box);
            skipped = 0;
            rowsUp = 0;
            if (!anchor.IsUsable) return SlotResult.NotYet;

            float pa = Math.Abs(pitchAbove);
            if (pa <= 0.0001f) pa = NativeRowPitch;
            float pb = Math.Abs(pitchBelow);
            if (pb <= 0.0001f) pb = NativeRowPitch;

            // Negative limits count as zero. With both at zero nothing is probed and the result is
            // Blocked, though an unusable anchor still gets NotYet first.
            int up = Math.Max(0, maxAbove);
            int down = Math.Max(0, maxBelow);
            if (up == 0 && down == 0) return SlotResult.Blocked;

            // Slots are held to the bounds only when the bounds hold the anchor.
            bool bounded = BoundsHoldTheAnchor(anchor, bounds);
            // Steps run to the larger limit, and the shorter side just stops being checked; e.g.
            // up 2 and down 1 check above 1, below 1, above 2.
            int steps = Math.Max(up, down);
            for (int k = 1; k <= steps; k++)
            {
                if (k <= up)
                {
                    // Each slot is k pitches from the anchor itself and is never clamped, so a
                    // slot outside held bounds is simply rejected.
                    Box above = SlotAbove(anchor, pa * k);
                    if (Accepts(above, padding, obstacles, bounds, bounded))
                    {
                        placed = above;
                        // rowsUp tells how many rows above the anchor the box landed; a slot
                        // below, or Blocked, leaves it 0.
                        rowsUp = k;
                        return SlotResult.Placed;
                    }
                    // skipped counts rejected checks from both directions together.
                    skipped++;
                }
                if (k <= down)
                {
                    Box below = SlotBelow(anchor, pb * k);
                    if (Accepts(below, padding, obstacles, bounds, bounded))
                    {
                        placed = below;
                        rowsUp = 0;
                        return SlotResult.Placed;
                    }
                    skipped++;
                }
            }
            return SlotResult.Blocked;
        }

        /// <summary>
        /// One slot's offer: free of the obstacles and — when the bounds hold the anchor —
        /// vertically inside them.
        /// </summary>
        private static bool Accepts(
            Box candidate,
            float padding,
            IReadOnlyList<Box> obstacles,
            Box bounds,
            bool bounded)
        {
            if (!candidate.IsUsable) return false;
            if (!Fits(candidate, obstacles, padding)) return false;
            // The 0.5 tolerance lets a slot stick out of the bounds by half a unit and still count
            // as inside.
            return !bounded || InsideVertically(candidate, bounds, 0.5f);
        }

        /// <summary>
        /// True when the bounds overlap at least half of the anchor's height; false when
        /// either rect is unusable.
        /// </summary>
        public static bool BoundsHoldTheAnchor(Box anchor, Box bounds)
        {
            if (!anchor.IsUsable || !bounds.IsUsable) return false;
            float overlap = Math.Min(anchor.Top, bounds.Top) - Math.Max(anchor.Bottom, bounds.Bottom);
            // Example: anchor 0..40 and bounds 20..100 overlap by 20, which is half of 40, so the
            // bounds hold the anchor.
            return overlap >= anchor.Height * 0.5f;
        }

        /// <summary>
        /// True when the candidate lies vertically inside the bounds, within the tolerance.
        /// An unusable candidate or bounds counts as inside.
        /// </summary>
        public static bool InsideVertically(Box candidate, Box bounds, float tolerance)
        {
            if (!candidate.IsUsable || !bounds.IsUsable) return true;
            // A negative tolerance counts as zero.
            float slack = Math.Max(0.0f, tolerance);
            return candidate.Top <= bounds.Top + slack && candidate.Bottom >= bounds.Bottom - slack;
        }

        /// <summary>
        /// Slots of the given width one gap right of the anchor, then one width plus gap
        /// further each step; the first free slot, clamped horizontally into the bounds and
        /// still free, is placed.
        /// </summary>
        public static SlotResult TrySlotRight(
            Box anchor,
            float width,
            float gap,
            float padding,
            IReadOnlyList<Box> obstacles,
            int maxSlots,
            Box bounds,
            out Box placed,
            out int skipped)
        {
            placed = default(Box);
            skipped = 0;
            if (!anchor.IsUsable) return SlotResult.NotYet;

            float gapAbs = Math.Abs(gap);
            float pitch = Math.Abs(width) + gapAbs;
            // Slots step by width plus gap; if both are near zero, the step becomes at least 1 so
            // the probe still moves.
            if (pitch <= 0.0001f) pitch = Math.Max(1.0f, Math.Abs(width));

            Box candidate = SlotRight(anchor, width, gapAbs);
            int slots = Math.Max(1, maxSlots);
            for (int i = 0; i < slots; i++)
            {
                if (Fits(candidate, obstacles, padding))
                {
                    // Wider than the bounds there is no clamp that keeps the whole box
                    // inside them, so there is nothing to place.
                    if (bounds.IsUsable && bounds.Width + 0.001f < Math.Abs(width)) return SlotResult.Blocked;

                    // A slot that falls off the bounds is clamped back inside them and
                    // judged again there.
                    Box clamped = ClampHorizontally(candidate, bounds);
                    // Clamping can slide the slot onto an obstacle, so it is tested again; on
                    // failure, probing goes on one pitch right of the unclamped slot.
                    if (Fits(clamped, obstacles, padding)) { placed = clamped; return SlotResult.Placed; }
                }
                candidate = new Box(candidate.Left + pitch, candidate.Bottom, candidate.Right + pitch, candidate.Top);
                skipped++;
            }
            return SlotResult.Blocked;
        }

        /// <summary>
        /// Move a rect so it lies horizontally inside bounds, keeping its size and height.
        /// A rect too wide for the bounds cannot be made to fit, so it is returned unmoved.
        /// </summary>
        public static Box ClampHorizontally(Box box, Box bounds)
        {
            if (!box.IsUsable || !bounds.IsUsable) return box;
            if (box.Width > bounds.Width) return box;
            float left = box.Left;
            if (left < bounds.Left) left = bounds.Left;
            // Example: bounds 0..300 and box 280..320 (width 40) are shifted to 260..300.
            if (left + box.Width > bounds.Right) left = bounds.Right - box.Width;
            return new Box(left, box.Bottom, left + box.Width, box.Top);
        }

        /// <summary>
        /// Step down from <paramref name="start"/> by the pitch until the rect fits; the last
        /// candidate when none does.
        /// </summary>
        public static Box FirstFreeSlotBelow(
            Box start,
            float pitch,
            float padding,
            IReadOnlyList<Box> obstacles,
            int maxSlots,
            out int skipped)
        {
            float p = Math.Abs(pitch);
            if (p <= 0.0001f) p = NativeRowPitch;

            Box candidate = start;
            skipped = 0;
            int slots = Math.Max(1, maxSlots);
            for (int i = 0; i < slots; i++)
            {
                if (Fits(candidate, obstacles, padding)) return candidate;
                candidate = new Box(candidate.Left, candidate.Bottom - p, candidate.Right, candidate.Top - p);
                skipped++;
            }
            // Reached only when no slot fits. The box is one pitch below the last tested slot and
            // was never tested itself, and skipped equals the slot count.
            return candidate;
        }

        /// <summary>
        /// Step right from <paramref name="start"/> by the pitch until the rect fits; the last
        /// candidate when none does.
        /// </summary>
        public static Box FirstFreeSlotRight(
            Box start,
            float pitch,
            float padding,
            IReadOnlyList<Box> obstacles,
            int maxSlots,
            out int skipped)
        {
            float p = Math.Abs(pitch);
            // A near-zero pitch falls back to NativeRowPitch here too, used as a horizontal step.
            if (p <= 0.0001f) p = NativeRowPitch;

            Box candidate = start;
            skipped = 0;
            int slots = Math.Max(1, maxSlots);
            for (int i = 0; i < slots; i++)
            {
                if (Fits(candidate, obstacles, padding)) return candidate;
                candidate = new Box(candidate.Left + p, candidate.Bottom, candidate.Right + p, candidate.Top);
                skipped++;
            }
            // As in FirstFreeSlotBelow, the box returned after the loop is one step past the last
            // tested slot.
            return candidate;
        }

        /// <summary>
        /// Move down until the candidate does not overlap any obstacle: after each overlap the
        /// candidate jumps to just below the blocker, not by a fixed step.
        /// </summary>
        public static Box FirstFreeBelow(
            Box start,
            float padding,
            IReadOnlyList<Box> obstacles,
            int maxSteps)
        {
            Box candidate = start;
            int steps = Math.Max(1, maxSteps);
            for (int i = 0; i < steps; i++)
            {
                if (Fits(candidate, obstacles, padding)) return candidate;
                Box? hit = FirstOverlap(candidate, padding, obstacles);
                // An unusable candidate fails Fits but has no overlap to report, so it is returned
                // unmoved.
                if (!hit.HasValue) return candidate;
                // Top one padding below the blocker's bottom edge, then test again.
                float needDrop = candidate.Top - (hit.Value.Bottom - Math.Abs(padding));
                // Any real overlap gives a positive drop, so this guard only replaces a drop too
                // small to move the box, using its own height plus padding instead.
                if (needDrop <= 0.0001f) needDrop = candidate.Height + Math.Abs(padding);
                // Example: top 100, height 30, blocker bottom 80 and padding 4 give needDrop 24,
                // so the box moves to 46..76.
                candidate = new Box(candidate.Left, candidate.Bottom - needDrop, candidate.Right, candidate.Top - needDrop);
            }
            // After maxSteps jumps with no fit, the last moved box is returned without being
            // tested.
            return candidate;
        }

        /// <summary>Horizontal counterpart of <see cref="FirstFreeBelow"/>.</summary>
        public static Box FirstFreeRight(
            Box start,
            float padding,
            IReadOnlyList<Box> obstacles,
            int maxSteps)
        {
            Box candidate = start;
            int steps = Math.Max(1, maxSteps);
            for (int i = 0; i < steps; i++)
            {
                if (Fits(candidate, obstacles, padding)) return candidate;
                Box? hit = FirstOverlap(candidate, padding, obstacles);
                if (!hit.HasValue) return candidate;
                // The new left edge lands one padding right of the blocker's right edge; e.g.
                // blocker right 120, padding 4 and left 100 give a shift of 24.
                float needShift = hit.Value.Right + Math.Abs(padding) - candidate.Left;
                if (needShift <= 0.0001f) needShift = candidate.Width + Math.Abs(padding);
                candidate = new Box(candidate.Left + needShift, candidate.Bottom, candidate.Right + needShift, candidate.Top);
            }
            return candidate;
        }

        /// <summary>
        /// Move a rect so it lies vertically inside bounds, keeping its size and left edge.
        /// A rect taller than the bounds cannot be made to fit; it is returned unmoved, the
        /// way <see cref="ClampHorizontally"/> handles a width.
        /// </summary>
        public static Box ClampInto(Box box, Box bounds)
        {
            if (!box.IsUsable || !bounds.IsUsable) return box;
            if (box.Height > bounds.Height) return box;
            // top is the box's new top edge. It is capped at bounds.Top, then raised so the
            // box's bottom stays on or above bounds.Bottom; e.g. bounds 0..400 and box 380..440
            // give 340..400.
            float top = box.Top;
            if (top > bounds.Top) top = bounds.Top;
            if (top - box.Height < bounds.Bottom) top = bounds.Bottom + box.Height;
            return new Box(box.Left, top - box.Height, box.Right, top);
        }

        /// <summary>
        /// Edges are compared strictly, so with zero padding, boxes that only touch do not overlap.
        /// Padding, sign ignored, widens all four tests, so boxes up to that distance apart count
        /// as overlapping. Unusable boxes are not filtered here.
        /// </summary>
        public static bool Overlaps(Box a, Box b, float padding)
        {
            float pad = Math.Abs(padding);
            return a.Left < b.Right + pad
                && b.Left < a.Right + pad
                && a.Bottom < b.Top + pad
                && b.Bottom < a.Top + pad;
        }

        /// <summary>
        /// Returns the first usable overlapping obstacle in list order. Its padding rule matches
        /// Fits, so it finds one whenever Fits failed on a usable candidate.
        /// </summary>
        private static Box? FirstOverlap(Box candidate, float padding, IReadOnlyList<Box> obstacles)
        {
            if (obstacles == null) return null;
            for (int i = 0; i < obstacles.Count; i++)
            {
                if (!obstacles[i].IsUsable) continue;
                if (Overlaps(candidate, obstacles[i], padding)) return obstacles[i];
            }
            return null;
        }
    }

    public enum AnchorSlot
    {
        None = 0,
        Primary = 1,
        Secondary = 2
    }

    public enum PlacementAction
    {
        None = 0,
        Place = 1,
        AnchorMoved = 2,
        NeighboursChanged = 3,
        RetryBlocked = 4
    }

    public enum SlotResult
    {
        /// <summary>
        /// The probes return it for an unusable anchor, before any slot is tried.
        /// </summary>
        NotYet = 0,
        Placed = 1,
        /// <summary>
        /// Every allowed slot was rejected; TrySlotRight also returns it when a free slot is found
        /// but the width exceeds the bounds.
        /// </summary>
        Blocked = 2
    }
}
