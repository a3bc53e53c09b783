/*
 * Adds a cloned button to a cell-menu page's cursor item table so that cursor navigation can reach
 * it. EnsureRegistered first asks Contains whether the clone's native pointer is already in the
 * live table, so repeated calls for the same clone change nothing. Otherwise it copies the table
 * into an array one slot longer, puts the clone last, swaps the array into the page and asks the
 * page to rebuild its cursor table. Every failure is caught and warned under a key of its own, and
 * the page is then left as it was.
 */
using System;
using UnityEngine;

namespace SelroTra.RandomLevel
{
    /// <summary>
    /// Teaches the game's cursor navigation about a cloned button: the clone is appended to the
    /// page's item table (a fresh array holding the old items plus the clone) and the page's
    /// cached cursor table is then rebuilt by the game itself.
    /// </summary>
    internal static class CursorRegistry
    {
        internal static void EnsureRegistered(CellMenu.CM_PageBase page, NativeEntry entry)
        {
            if (page == null || entry == null || entry.Item == null)
            {
                return;
            }

            try
            {
                // A second call for the same clone returns here, so the table never holds the
                // clone twice.
                if (Contains(page, entry.Item.Pointer))
                {
                    return;
                }

                // The table's elements are cursor items, so a clone that does not cast to that
                // interface is rejected and the table is left untouched.
                CellMenu.iCellMenuCursorItem cursorItem = entry.Item.TryCast<CellMenu.iCellMenuCursorItem>();
                if (cursorItem == null)
                {
                    Plugin.WarnOnce(
                        "cursor-cast",
                        new InvalidOperationException("injected entry is not a cursor item"));
                    return;
                }

                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<CellMenu.iCellMenuCursorItem> current = page.m_allItems;
                int count = current == null ? 0 : current.Length;
                // A table that already holds 10000 or more items is not grown.
                if (count >= 10000)
                {
                    Plugin.WarnOnce(
                        "cursor-cap",
                        new InvalidOperationException("cursor table too large"));
                    return;
                }

                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<CellMenu.iCellMenuCursorItem> grown =
                    new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<CellMenu.iCellMenuCursorItem>(
                        count + 1);
                // The old items are copied in order, so existing indices keep their meaning. For a
                // 5-item table the new array has 6 slots and the clone sits at index 5.
                for (int i = 0; i < count; i++)
                {
                    grown[i] = current[i];
                }

                grown[count] = cursorItem;
                // The grown array must be in place before the rebuild call below, so that the
                // rebuild sees the clone.
                page.m_allItems = grown;

                // The game's own sync: rebuilds the cached cursor table so the clone is a
                // cursor target now instead of at the next natural pass.
                page.UpdateCellMenuCursorItems();
            }
            catch (Exception ex)
            {
                Plugin.WarnOnce("cursor-register", ex);
            }
        }

        // The mirror of EnsureRegistered: the table is copied without the pointer, swapped in and
        // the page rebuilds its cursor table. A null page or a zero pointer does nothing.
        internal static void Unregister(CellMenu.CM_PageBase page, IntPtr pointer)
        {
            if (page == null || pointer == IntPtr.Zero)
            {
                return;
            }

            try
            {
                if (!Contains(page, pointer))
                {
                    return;
                }

                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<CellMenu.iCellMenuCursorItem> current = page.m_allItems;
                int kept = 0;
                for (int i = 0; i < current.Length; i++)
                {
                    if (current[i] == null || current[i].Pointer != pointer)
                    {
                        kept++;
                    }
                }

                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<CellMenu.iCellMenuCursorItem> shrunk =
                    new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<CellMenu.iCellMenuCursorItem>(kept);
                int next = 0;
                for (int i = 0; i < current.Length; i++)
                {
                    if (current[i] == null || current[i].Pointer != pointer)
                    {
                        shrunk[next++] = current[i];
                    }
                }

                page.m_allItems = shrunk;
                page.UpdateCellMenuCursorItems();
            }
            catch (Exception ex)
            {
                Plugin.WarnOnce("cursor-unregister", ex);
            }
        }

        // Reads the live table only.
        private static bool Contains(CellMenu.CM_PageBase page, IntPtr pointer)
        {
            try
            {
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<CellMenu.iCellMenuCursorItem> all = page.m_allItems;
                if (all == null)
                {
                    return false;
                }

                // Null slots are skipped. A read failure counts as not found, so the caller then
                // tries to append.
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] != null && all[i].Pointer == pointer)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.WarnOnce("cursor-contains", ex);
            }

            return false;
        }
    }
}
