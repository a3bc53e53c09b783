// Stand-in for the game's data blocks: rundowns with persistent ids and tiers A-E of expeditions,
// read from a small JSON data file (see the README for its format).
using System.IO;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace GameData
{
    public enum eRundownTier
    {
        TierA = 1,
        TierB = 2,
        TierC = 3,
        TierD = 4,
        TierE = 5,
    }

    public class DescriptiveData : Il2CppObjectBase
    {
        public string PublicName;
        public string Prefix;
        public bool SkipExpNumberInName;
    }

    public class ExpeditionInTierData : Il2CppObjectBase
    {
        public uint LevelLayoutData;
        public bool Enabled;
        public bool HideOnLocked;
        public bool IsSinglePlayer;
        public DescriptiveData Descriptive;

        /// <summary>The data file's locked flag, which the progression reads.</summary>
        internal bool Locked;
    }

    public class GameDataBlockBase<T> : Il2CppObjectBase where T : GameDataBlockBase<T>
    {
        internal static readonly System.Collections.Generic.List<T> Blocks = new System.Collections.Generic.List<T>();

        public uint persistentID;
        public string name;

        public static Il2CppReferenceArray<T> GetAllBlocks() => new Il2CppReferenceArray<T>(Blocks.ToArray());
    }

    public class RundownDataBlock : GameDataBlockBase<RundownDataBlock>
    {
        private static readonly string[] TierNames = { "A", "B", "C", "D", "E" };

        public Il2CppSystem.Collections.Generic.List<ExpeditionInTierData> TierA = new Il2CppSystem.Collections.Generic.List<ExpeditionInTierData>();
        public Il2CppSystem.Collections.Generic.List<ExpeditionInTierData> TierB = new Il2CppSystem.Collections.Generic.List<ExpeditionInTierData>();
        public Il2CppSystem.Collections.Generic.List<ExpeditionInTierData> TierC = new Il2CppSystem.Collections.Generic.List<ExpeditionInTierData>();
        public Il2CppSystem.Collections.Generic.List<ExpeditionInTierData> TierD = new Il2CppSystem.Collections.Generic.List<ExpeditionInTierData>();
        public Il2CppSystem.Collections.Generic.List<ExpeditionInTierData> TierE = new Il2CppSystem.Collections.Generic.List<ExpeditionInTierData>();

        internal Il2CppSystem.Collections.Generic.List<ExpeditionInTierData> Tier(eRundownTier tier)
        {
            switch (tier)
            {
                case eRundownTier.TierA: return TierA;
                case eRundownTier.TierB: return TierB;
                case eRundownTier.TierC: return TierC;
                case eRundownTier.TierD: return TierD;
                case eRundownTier.TierE: return TierE;
                default: return null;
            }
        }

        public ExpeditionInTierData GetExpeditionData(eRundownTier tier, int index)
        {
            var rows = Tier(tier);
            return rows == null || index < 0 || index >= rows.Count ? null : rows[index];
        }

        internal static RundownDataBlock Find(uint id) => Blocks.Find(block => block.persistentID == id);

        /// <summary>Replaces the loaded blocks with those of the data file.</summary>
        internal static void LoadFile(string path)
        {
            Blocks.Clear();
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var rundown in document.RootElement.GetProperty("rundowns").EnumerateArray())
            {
                var block = new RundownDataBlock
                {
                    persistentID = rundown.GetProperty("id").GetUInt32(),
                    name = Text(rundown, "name"),
                };
                if (rundown.TryGetProperty("tiers", out var tiers))
                {
                    for (int t = 0; t < TierNames.Length; t++)
                    {
                        if (!tiers.TryGetProperty(TierNames[t], out var rows)) continue;
                        foreach (var row in rows.EnumerateArray()) block.Tier((eRundownTier)(t + 1)).Add(Expedition(row));
                    }
                }
                Blocks.Add(block);
            }
        }

        private static ExpeditionInTierData Expedition(JsonElement row) => new ExpeditionInTierData
        {
            LevelLayoutData = row.TryGetProperty("layout", out var layout) ? layout.GetUInt32() : 0u,
            Enabled = Flag(row, "enabled", true),
            Locked = Flag(row, "locked", false),
            HideOnLocked = Flag(row, "hideOnLocked", false),
            IsSinglePlayer = Flag(row, "singlePlayer", false),
            Descriptive = new DescriptiveData { PublicName = Text(row, "name"), Prefix = Text(row, "prefix") },
        };

        private static bool Flag(JsonElement row, string name, bool fallback) =>
            row.TryGetProperty(name, out var value) ? value.GetBoolean() : fallback;

        private static string Text(JsonElement row, string name) =>
            row.TryGetProperty(name, out var value) ? value.GetString() : string.Empty;
    }
}
