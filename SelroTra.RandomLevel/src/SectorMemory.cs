/*
 * Holds one remembered sector key in a static field. Trust stores a non-empty key only when the
 * caller says something backs it, and Forget clears it so Trusted reads null again.
 */
using System;
using GameData;

namespace SelroTra.RandomLevel
{
    /// <summary>
    /// The last sector we know the player was about to play. Only a key backed by a catalog
    /// block or a drawn ring is remembered; an unknown key is never remembered.
    /// </summary>
    internal static class SectorMemory
    {
        private static string _key;

        internal static string Trusted => _key;

        internal static void Trust(string key, string why, bool known)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            // A key that nothing backs is never remembered.
            if (!known)
            {
                Plugin.LogInfoOnce(
                    "sector-unbacked-" + key,
                    "sector memory: '" + key + "' (" + why + ") is not backed by a catalog block or a drawn ring: not remembered (an unknown key is never a sector)");
                return;
            }

            // An ordinal match with the stored key returns before logging, so confirming the same
            // sector twice writes only one log line.
            if (string.Equals(key, _key, StringComparison.Ordinal))
            {
                return;
            }

            _key = key;
            Plugin.LogInfo("sector memory: the last trusted sector is now '" + key + "' (" + why + ")");
        }

        internal static void Forget() => _key = null;
    }
}
