/*
 * Keeps what a Photoshop import carries besides pixels so a save can write it back: raw keyed
 * blocks per layer, per group and per document, plus the image resources. PsdLayerData also holds
 * the layer's blend, adjustment and text state as captured at import, together with SourceHash, a
 * Hash of the pixels and mask that later contents can be checked against. CloneForCopy gives the
 * per-layer data a duplicated layer starts from.
 */
using System.Collections.Generic;
using System.Linq;

namespace IxtaTor.Core
{
    // Raw pass-through blocks: a PSD Additional Layer-Info block is stored verbatim
    // with its key.
    public sealed record PsdBlock(string Key, byte[] Data);

    public sealed class PsdLayerData
    {
        /// <summary>
        /// Blocks stay in list order and may repeat a key, since nothing here de-duplicates them.
        /// </summary>
        public List<PsdBlock> Blocks { get; set; } = new();

        public byte RecordFlags { get; set; } = 0x08;

        public ulong SourceHash { get; set; }
        public string KindLabel { get; set; }

        public AdjustmentSpec ImportedAdjustment { get; set; }

        // Editable style fields captured at import for text layers.
        public TextSpec ImportedText { get; set; }

        public bool UnrenderedAdjustment { get; set; }

        // Blend key captured at import.
        public string BlendKey { get; set; }

        public BlendMode BlendAtImport { get; set; }

        /// <summary>
        /// True as soon as any block carries one of the layer-style effect keys.
        /// </summary>
        public bool HasEffects => Blocks.Any(b => EffectKeys.Contains(b.Key));

        // Layer-style effect keys.
        private static readonly HashSet<string> EffectKeys = new() { "lfx2", "lrFX", "lmfx" };

        // FNV-1a over the pixel words and then the mask words; a missing array
        // mixes in one sentinel word.
        public static ulong Hash(uint[] px, uint[] mask)
        {
            // The pixel words are mixed before the mask words, so swapping the two arrays changes
            // the result. An empty array leaves h unchanged, while a null one XORs in the
            // sentinel. The ulong multiply wraps modulo 2^64.
            ulong h = 1469598103934665603UL;
            void Mix(uint[] a)
            {
                if (a == null) { h ^= 0x9E3779B97F4A7C15UL; return; }
                foreach (uint v in a) { h ^= v; h *= 1099511628211UL; }
            }
            Mix(px);
            Mix(mask);
            return h;
        }

        // Value copy for Copy Layer; the lyid block is excluded.
        public PsdLayerData CloneForCopy() => new()
        {
            Blocks = Blocks.Where(b => b.Key != "lyid").ToList(),
            RecordFlags = RecordFlags,
            SourceHash = SourceHash,
            KindLabel = KindLabel,
            ImportedAdjustment = ImportedAdjustment,
            ImportedText = ImportedText,
            UnrenderedAdjustment = UnrenderedAdjustment,
            BlendKey = BlendKey,
            BlendAtImport = BlendAtImport
        };
    }

    // A layer group (Photoshop folder): name, visibility, opacity, blend key,
    // open state and its raw blocks.
    public sealed record GroupInfo(string Name, bool Visible = true, double Opacity = 1, string BlendKey = "pass", bool Open = true) { public List<PsdBlock> Blocks { get; init; } = new(); }

    // Document-wide blocks outside the layer records.
    public sealed class PsdDocData
    {
        public string SourceInfo { get; set; }
        public List<PsdBlock> GlobalBlocks { get; set; } = new();

        // Image resources as (resourceId, raw data) pairs.
        public List<(ushort Id, byte[] Data)> Resources { get; set; } = new();
    }
}
