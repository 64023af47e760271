using System.Text.RegularExpressions;

namespace DranoVia.Core;

// Classify one or more LoRA .safetensors as SD1.5 / SDXL / SD2 / SD3 / Flux /
// FLUX.2 / FLUX.2 Klein 4b / FLUX.2 Klein 9b / Z-Image / Qwen-Image /
// Wan 2.1 / Wan 2.2 / Krea 2 / MiniMax-H3 / LTX-Video / HunyuanVideo /
// Chroma / PixArt / HiDream / Lumina-2 / Stable Cascade / SeedVR2 / Mochi.
// Two steps: metadata architecture string first, then tensor-key
// block-count scoring plus anchor-key tiebreaks.
//
// Metadata extraction is split out: this class takes a string-to-string
// dictionary so it can be unit-tested without a real safetensors file.
public static class LoraClassifier
{
    // Metadata fields the sd-scripts trainer (and modelspec) writes to LoRA
    // safetensors headers. Checked in order; the first value that maps to
    // a known architecture wins.
    private static readonly string[] MetadataFields =
    {
        "modelspec.architecture",
        "ss_base_model_version",
        "ss_network_module",
        "ss_sd_model_name",
        "base_model",
        "base",
    };

    // MiniMax-H3: kohya (lora_unet_blocks_N_*) and dotted (blocks.N.*)
    // qkv_proj / out_proj / mlp fc1/fc2 keys.
    private static readonly Regex MinimaxKohya = new(
        @"(?:^|_)lora_unet_blocks_(\d+)_(?:attn_qkv_proj|attn_out_proj|mlp_fc[12])",
        RegexOptions.Compiled);
    private static readonly Regex MinimaxDotted = new(
        @"(?:^|\.)(?:(?:diffusion_model|transformer)\.)?blocks[._](\d+)\..*(?:qkv_proj|out_proj|mlp\.fc[12])",
        RegexOptions.Compiled);

    // Z-Image: diffusion_model.layers.N, kohya lora_unet_layers_N_ and
    // lycoris_layers_N_ forms.
    private static readonly Regex ZImageLayers = new(
        @"diffusion_model\.layers\.(\d+)", RegexOptions.Compiled);
    private static readonly Regex ZImageKohya = new(
        @"lora_unet_layers_(\d+)_", RegexOptions.Compiled);
    private static readonly Regex ZImageLycoris = new(
        @"lycoris_layers_(\d+)_", RegexOptions.Compiled);

    // Flux.1 / FLUX.2 Klein double- and single-stream blocks. Comfy native
    // names are `double_blocks.N` / `single_blocks.N`; diffusers uses
    // `transformer.transformer_blocks.N` / `transformer.single_transformer_blocks.N`;
    // kohya uses `transformer_double_blocks.N`. The separator is optional
    // so all naming conventions are covered.
    private static readonly Regex FluxDouble = new(
        @"double_blocks?[._]?(\d+)", RegexOptions.Compiled);
    private static readonly Regex FluxDiffusersDouble = new(
        @"transformer\.transformer_blocks[._]?(\d+)", RegexOptions.Compiled);
    private static readonly Regex FluxKohyaDouble = new(
        @"transformer_double_blocks[._]?(\d+)", RegexOptions.Compiled);
    private static readonly Regex FluxSingleDiffusers = new(
        @"single_transformer_blocks[._]?(\d+)", RegexOptions.Compiled);
    // ^ (?<!transformer_) so a `transformer_single_blocks.N` key doesn't
    // match the bare `single_blocks.N` matcher as well.
    private static readonly Regex FluxSingle = new(
        @"(?<!transformer_)single_blocks[._]?(\d+)", RegexOptions.Compiled);

    // Generic "blocks.N" — Wan, Krea 2 and other DiTs use blocks.N
    // inside their transformer keyspaces.
    private static readonly Regex GenericBlocks = new(
        @"blocks[._](\d+)", RegexOptions.Compiled);
    // transformer_blocks.N — Qwen-Image and LTX. Accepts a dot or
    // underscore separator.
    private static readonly Regex TransformerBlocks = new(
        @"transformer_blocks[._](\d+)", RegexOptions.Compiled);
    private static readonly Regex InputBlocks = new(
        @"input_blocks?[._]?(\d+)", RegexOptions.Compiled);

    // Marker arrays — substring probes against lowercased keys.
    private static readonly string[] WanMarkers = ["self_attn", "cross_attn", "ffn"];
    private static readonly string[] QwenMarkers = ["img_mlp", "txt_mlp", "img_mod", "txt_mod"];
    // Krea 2 per-block and top-level anchors.
    private static readonly string[] Krea2Markers =
        ["txtfusion", "txtmlp", "tmlp", "tproj", "wq", "wk", "wv", "wo", "gate", "mlp"];
    private static readonly string[] LtxMarkers = ["attn1", "attn2"];
    private static readonly string[] UnetMarkers = ["down_blocks", "up_blocks", "mid_block", "input_blocks", "output_blocks"];
    // Krea 2 per-block attention / gate weights.
    private static readonly Regex Krea2AttnPattern = new(
        @"blocks[._]\d+[._].*(?:attn[._])?(?:wq|wk|wv|wo|gate)",
        RegexOptions.Compiled);
    // SDXL down-level capture: attentions inside down_blocks.2.
    private static readonly Regex SdxlDownAttn = new(
        @"down_blocks?[._]2[._]attentions", RegexOptions.Compiled);
    // SDXL up-level capture: attentions.2 inside up_blocks.0.
    private static readonly Regex SdxlUpAttn = new(
        @"up_blocks?[._]0[._]attentions[._]2", RegexOptions.Compiled);
    private static readonly Regex BlocksAny = new(
        @"blocks[._]\d+", RegexOptions.Compiled);

    public static string? DetectFromMetadata(IReadOnlyDictionary<string, string> md)
    {
        foreach (var field in MetadataFields)
        {
            if (!md.TryGetValue(field, out var value)) continue;
            // Match the lowercased *value* — trainers sometimes capitalise
            // (e.g. "Z-Image", "Wan-2.2") and routing should be
            // case-insensitive. The returned architecture key stays stable.
            var lower = value.ToLowerInvariant();
            // An unrecognised value does not stop the search: the loop moves on to the next field,
            // so a later field such as "base" can still decide the result.
            var arch = MapArchString(lower);
            if (arch != null) return arch;
        }
        // Returns null when no listed field is present or none of their values maps to a known
        // family.
        return null;
    }

    // Order matters: specific families are tested before broad ones, and
    // the bare "flux" match comes last so any other architecture string
    // that happens to contain it routes to the more specific family.
    internal static string? MapArchString(string v)
    {
        // Krea 2 first: its architecture string would otherwise lose to
        // a broader family. Bare 'k2' is accepted as shorthand.
        if (v.Contains("krea") || v == "k2") return "krea2";
        // The "_h3" and "-h3" probes are loose substrings, so they are tested before Klein and the
        // broad families; any value carrying either token routes to MiniMax-H3 even if it also
        // names another family.
        if (v.Contains("minimax") || v.Contains("mmh3") || v.Contains("_h3") || v.Contains("-h3")) return "minimax-h3";
        // FLUX.2 Klein 4b / 9b — matched before flux so the more
        // specific "klein" architecture string wins; the size is taken
        // from the '4b' / '9b' token.
        if (v.Contains("klein") && v.Contains("4b")) return "klein-4b";
        // A value containing "klein" but neither "4b" nor "9b" is not caught here and falls
        // through to the flux checks further down.
        if (v.Contains("klein") && v.Contains("9b")) return "klein-9b";
        if (v.Contains("ltx")) return "ltx-video";
        if (v.Contains("hunyuan")) return "hunyuan-video";
        if (v.Contains("hidream")) return "hidream";
        if (v.Contains("chroma")) return "chroma";
        if (v.Contains("lumina")) return "lumina2";
        if (v.Contains("zimage") || v.Contains("z_image") || v.Contains("z-image")) return "zimage";
        // Wan 2.2 must be tested BEFORE Wan 2.1, since any other string
        // carrying the "wan" prefix falls through to wan21.
        if (v.Contains("wan2.2") || v.Contains("wan22") || v.Contains("wan_2.2") || v.Contains("wan_2_2")) return "wan22";
        // Any value that still contains "wan" after the 2.2 probes lands here, so a family string
        // that merely contains those letters would route to Wan 2.1; keep more specific families
        // above this line.
        if (v.Contains("wan")) return "wan21";
        if (v.Contains("qwen")) return "qwen-image";
        // PixArt, Cascade, SeedVR, Mochi and FLUX.2 before FLUX.1.
        if (v.Contains("pixart")) return "pixart";
        if (v.Contains("cascade")) return "stable-cascade";
        if (v.Contains("seedvr")) return "seedvr2";
        if (v.Contains("mochi")) return "mochi";
        if (v.Contains("flux2") || v.Contains("flux.2") || v.Contains("flux-2")) return "flux2";
        // taef1 branding maps to Flux.1.
        if (v.Contains("taef1")) return "flux";
        if (v.Contains("stable-diffusion-xl") || v.Contains("sdxl")) return "sdxl";
        if (v.Contains("stable-diffusion-v3") || v.Contains("sd3")) return "sd3";
        if (v.Contains("stable-diffusion-v2") || v.Contains("sd2")) return "sd2";
        // Explicit SD1.5 / SD1.x architecture strings.
        if (v.Contains("stable-diffusion-v1") || v.Contains("sd_v1") || v.Contains("sd15") || v.Contains("sd-1.5") || v.Contains("sd1.5") || v.Contains("sd1_5"))
            return "sd15";
        // Generic 'flux' last, after every more specific family has had
        // its chance.
        if (v.Contains("flux")) return "flux";
        // Null means "no match"; DetectFromMetadata treats it as a signal to try the next metadata
        // field.
        return null;
    }

    // Returns the number of unique block indices per arch family, used by
    // key scoring.

    internal static BlockCounts CountUniqueBlocks(IReadOnlyList<string> keys)
    {
        // Each family keeps a set rather than a counter so the many tensors of one block
        // (down/up/alpha) count that block once; for example, three keys in blocks.4 add 1, not 3.
        var minimax = new HashSet<int>();
        var zimage = new HashSet<int>();
        var fluxDouble = new HashSet<int>();
        var fluxSingle = new HashSet<int>();
        var wan = new HashSet<int>();
        var qwen = new HashSet<int>();
        // Krea 2: blocks.N keys that carry a Krea 2 marker.
        var krea2 = new HashSet<int>();
        var ltx = new HashSet<int>();
        var sd15 = new HashSet<int>();
        var sdxl = new HashSet<int>();

        foreach (var k in keys)
        {
            // Callers may pass keys already lowercased (DetectFromKeys does); lowering again is
            // harmless and keeps the method usable on raw keys.
            var lk = k.ToLowerInvariant();
            {
                // int.Parse runs only on a successful match of a \d+ group, so it cannot fail on
                // format, but a digit run longer than int's range would throw OverflowException.
                var mm = MinimaxKohya.Match(lk); if (mm.Success) minimax.Add(int.Parse(mm.Groups[1].Value));
                mm = MinimaxDotted.Match(lk); if (mm.Success) minimax.Add(int.Parse(mm.Groups[1].Value));
                // All three Z-Image patterns feed one set, so the same layer index seen in two
                // naming styles counts once.
                foreach (var rx in new[] { ZImageLayers, ZImageKohya, ZImageLycoris })
                {
                    mm = rx.Match(lk); if (mm.Success) zimage.Add(int.Parse(mm.Groups[1].Value));
                }
                // Double-block indices across Comfy 'double_blocks.N',
                // diffusers 'transformer.transformer_blocks.N' (excluding
                // single-stream keys) and kohya 'transformer_double_blocks.N'.
                var mDouble = FluxDouble.Match(lk); if (mDouble.Success) fluxDouble.Add(int.Parse(mDouble.Groups[1].Value));
                // FluxDiffusersDouble would also match inside "single_transformer_blocks" keys,
                // since that name contains "transformer_blocks" after "single_"; skipping those
                // keys stops single-stream indices from inflating the double-block count.
                if (!lk.Contains("single_transformer_blocks"))
                {
                    mDouble = FluxDiffusersDouble.Match(lk); if (mDouble.Success) fluxDouble.Add(int.Parse(mDouble.Groups[1].Value));
                }
                mDouble = FluxKohyaDouble.Match(lk); if (mDouble.Success) fluxDouble.Add(int.Parse(mDouble.Groups[1].Value));
                var mSingle = FluxSingleDiffusers.Match(lk); if (mSingle.Success) fluxSingle.Add(int.Parse(mSingle.Groups[1].Value));
                // A key can match both single-block patterns; both add to the same set, so one
                // index seen twice still counts once.
                mSingle = FluxSingle.Match(lk); if (mSingle.Success) fluxSingle.Add(int.Parse(mSingle.Groups[1].Value));
                if (WanMarkers.Any(lk.Contains))
                {
                    // GenericBlocks also matches "transformer_blocks.N" or "double_blocks.N" keys
                    // that carry these markers, so the Wan count is not exclusive to Wan
                    // keyspaces.
                    mm = GenericBlocks.Match(lk); if (mm.Success) wan.Add(int.Parse(mm.Groups[1].Value));
                }
                if (QwenMarkers.Any(lk.Contains))
                {
                    mm = TransformerBlocks.Match(lk); if (mm.Success) qwen.Add(int.Parse(mm.Groups[1].Value));
                }
                // LTX: transformer_blocks.N keys with attn1/attn2 markers,
                // but not UNet keys (which use the same attention names).
                if (LtxMarkers.Any(lk.Contains) && !UnetMarkers.Any(lk.Contains))
                {
                    // The UNet exclusion matters because SD-style keys also contain
                    // "transformer_blocks" together with attn1/attn2, which would otherwise feed
                    // the LTX count.
                    mm = TransformerBlocks.Match(lk); if (mm.Success) ltx.Add(int.Parse(mm.Groups[1].Value));
                }
                if (Krea2Markers.Any(lk.Contains))
                {
                    // Short markers such as "wq", "gate" and "mlp" occur in many families, so this
                    // count is broad; it only adds points when the count is near 28.
                    mm = GenericBlocks.Match(lk); if (mm.Success) krea2.Add(int.Parse(mm.Groups[1].Value));
                }
                // Every input_blocks index counts for SD1.5; indices 7 and
                // up also count for SDXL.
                var mIn = InputBlocks.Match(lk);
                if (mIn.Success)
                {
                    var v = int.Parse(mIn.Groups[1].Value);
                    sd15.Add(v);
                    // The 7 cut-off is what separates the two counts: a key in input_blocks.8
                    // counts for both sets, while input_blocks.3 counts only for SD1.5.
                    if (v >= 7) sdxl.Add(v);
                }
            }
        }
        return new BlockCounts(minimax.Count, zimage.Count, fluxDouble.Count, fluxSingle.Count,
                               wan.Count, qwen.Count, krea2.Count, ltx.Count, sd15.Count, sdxl.Count);
    }

    /// <summary>
    /// Each field is a count of distinct block indices, not of keys; Sd15Input and SdxlInput count
    /// input_blocks indices only.
    /// </summary>
    internal sealed record BlockCounts(
        int Minimax, int ZImage, int FluxDouble, int FluxSingle,
        int Wan, int Qwen, int Krea2, int Ltx, int Sd15Input, int SdxlInput
    );

    public static (string Arch, Confidence Conf, string Source) DetectFromKeys(IReadOnlyList<string> keys)
    {
        // Keys are lowercased once here so every probe below is case-insensitive; totalKeys still
        // uses the original list, whose length is the same.
        var lower = keys.Select(k => k.ToLowerInvariant()).ToList();
        bool AnyKey(Func<string, bool> pred) => lower.Any(pred);
        bool AnyMatch(Regex rx) => lower.Any(k => rx.IsMatch(k));
        var counts = CountUniqueBlocks(lower);
        var totalKeys = keys.Count;

        // One subscore per family; the highest wins.
        var subscores = new Dictionary<string, int>();

        // KREA 2 -- share-marker key names, txtfusion/txtmlp/tmlp/tproj
        // anchors, per-block attention weights and the 28-block count.
        int ScoreKrea2()
        {
            var score = 0;
            if (AnyKey(k => k.Contains("lora_krea2") || k.Contains("krea2") || k.Contains("krea_2")))
                score += 80; // Krea 2 share-marker key name
            if (AnyKey(k => (k.Contains("txtfusion") || k.Contains("txtmlp") || k.Contains("tmlp") || k.Contains("tproj"))
                            && BlocksAny.IsMatch(k)))
                score += 60;
            if (AnyKey(k => k.Contains("txtfusion") || k.Contains("text_fusion")))
                score += 55;
            // Per-block attention / gate weights.
            if (AnyMatch(Krea2AttnPattern))
                score += 45;
            // Exactly 28 blocks, or close to it.
            if (counts.Krea2 == 28) score += 35;
            else if (counts.Krea2 >= 20 && counts.Krea2 <= 28) score += 20;
            return score;
        }
        // Every family gets an entry even when it scores 0, so the demotions below can index the
        // dictionary without checking for missing keys.
        subscores["krea2"] = ScoreKrea2();

        {
            // MiniMax-H3: 'minimax_h3' anchor key + blocks.N keyspace.
            var score = 0;
            if (AnyKey(k => k.Contains("minimax_h3"))) score += 80;
            if (AnyKey(k => MinimaxKohya.IsMatch(k) || MinimaxDotted.IsMatch(k))) score += 60;
            // Exactly 50 blocks scores highest; any count of 20 or more gets the smaller bump,
            // with no upper bound.
            if (counts.Minimax == 50) score += 35;
            else if (counts.Minimax >= 20) score += 20;
            subscores["minimax-h3"] = score;
        }
        {
            // Qwen-Image: transformer_blocks.N with the [img_mlp, txt_mlp,
            // img_mod, txt_mod] markers, which split it off from Flux.
            var score = 0;
            if (AnyKey(k => k.Contains("transformer_blocks")
                && QwenMarkers.Any(k.Contains)))
                score += 50;
            if (counts.Qwen >= 50) score += 30;
            else if (counts.Qwen >= 30) score += 15;
            subscores["qwen-image"] = score;
        }
        // Flux.1 / Klein family keyspace.
        {
            var score = 0;
            if (AnyKey(k => k.Contains("transformer.single_transformer_blocks")
                   || k.Contains("transformer.double_blocks")))
                score += 50;
            if (AnyKey(k => k.Contains("transformer.transformer_blocks")
                   && !k.Contains("single_transformer_blocks")))
                score += 40;
            // Kohya-prefixed keys (underscore-joined names).
            if (AnyKey(k => k.Contains("transformer_single_transformer_blocks")
                            || k.Contains("transformer_double_blocks")))
                score += 45;
            // Native Comfy keys arrive as `double_blocks.N` /
            // `single_blocks.N` (no 'transformer.' prefix).
            if (AnyKey(k => k.Contains("double_blocks"))) score += 25;
            // The "transformer_blocks" exclusion keeps diffusers single_transformer_blocks keys
            // from scoring here a second time on top of the 50/45 bonuses above.
            if (AnyKey(k => k.Contains("single_blocks") && !k.Contains("transformer_blocks"))) score += 20;
            // Full Flux.1 block counts.
            if (counts.FluxDouble >= 15) score += 20;
            if (counts.FluxSingle >= 30) score += 15;
            subscores["flux"] = score;
        }
        // Klein 4b vs Klein 9b — distinct double/single block counts
        // against the exact 5/20 and 8/24 layouts, with a small bump when
        // native Comfy double/single block keys are present.
        var fluxNativeKeys = AnyKey(k => k.Contains("double_blocks") || k.Contains("single_blocks"));
        int ScoreKlein4b()
        {
            var score = 0;
            // Exact target.
            if (counts.FluxDouble == 5 && counts.FluxSingle == 20) score += 80; // 5+20 target.
            else if (counts.FluxDouble >= 4 && counts.FluxDouble <= 6
                     && counts.FluxSingle >= 18 && counts.FluxSingle <= 22) score += 40;
            if (fluxNativeKeys)
            {
                if (counts.FluxDouble > 0 && counts.FluxDouble <= 6) score += 10;
            }
            return score;
        }
        int ScoreKlein9b()
        {
            var score = 0;
            if (counts.FluxDouble == 8 && counts.FluxSingle == 24) score += 80; // 8+24 target.
            else if (counts.FluxDouble >= 7 && counts.FluxDouble <= 9
                     && counts.FluxSingle >= 22 && counts.FluxSingle <= 26) score += 40;
            if (fluxNativeKeys)
            {
                // The 7..10 band here and the 1..6 band in ScoreKlein4b do not overlap, so the
                // native-key bump can go to at most one Klein size.
                if (counts.FluxDouble > 6 && counts.FluxDouble <= 10) score += 10;
            }
            return score;
        }
        subscores["klein-4b"] = ScoreKlein4b();
        subscores["klein-9b"] = ScoreKlein9b();
        {
            // Z-Image: diffusion_model.layers.N OR lora_unet_layers_N
            // attention keys, OR noise_refiner.* + context_refiner.*
            // anchor keys together.
            var score = 0;
            if (AnyKey(k => k.Contains("diffusion_model.layers.")
                   && (k.Contains("attention") || k.Contains("adaln"))))
                score += 50;
            if (AnyKey(k => k.Contains("lora_unet_layers_")
                   && k.Contains("attention")))
                score += 50;
            // Scores single_transformer_blocks keys written without a "transformer." prefix, such
            // as kohya underscore names, toward Z-Image rather than Flux.
            if (AnyKey(k => k.Contains("single_transformer_blocks")
                   && !k.Contains("transformer.")))
                score += 30;
            if (AnyKey(k => k.Contains("noise_refiner")))
                if (AnyKey(k => k.Contains("context_refiner"))) score += 55;
            // Block count: 25+ layers, with a further bump for exactly 30.
            if (counts.ZImage >= 25) score += 25;
            if (counts.ZImage == 30) score += 15;
            subscores["zimage"] = score;
        }
        {
            // LTX-Video: transformer_blocks.N with attn1 + attn2, excluding
            // UNet and Qwen-Image keys.
            var score = 0;
            if (AnyKey(k => k.Contains("transformer_blocks")
                            && LtxMarkers.Any(k.Contains)
                            && !UnetMarkers.Any(k.Contains)
                            && !QwenMarkers.Any(k.Contains)))
                score += 50;
            if (counts.Ltx >= 40) score += 25;
            else if (counts.Ltx >= 20) score += 10;
            subscores["ltx-video"] = score;
        }
        {
            // Wan 2.1: blocks.N keys with self_attn / cross_attn / ffn
            // markers, plus the block count.
            var score = 0;
            if (AnyKey(k => (k.Contains("blocks.") || k.Contains("blocks_"))
                   && WanMarkers.Any(k.Contains)))
                score += 50;
            if (counts.Wan >= 35) score += 25;
            else if (counts.Wan >= 20) score += 10;
            subscores["wan21"] = score;
        }
        {
            // SDXL: both text encoders, input_blocks 7/8, the
            // down_blocks.2 / up_blocks.0 attention slots and a large
            // key count.
            var score = 0;
            if (AnyKey(k => k.Contains("lora_te1_") || k.Contains("text_encoder_1")))
                if (AnyKey(k => k.Contains("lora_te2_") || k.Contains("text_encoder_2")))
                    score += 50; // both SDXL text encoders.
            if (AnyKey(k => k.Contains("input_blocks_7") || k.Contains("input_blocks_8")
                   || k.Contains("input_blocks.7") || k.Contains("input_blocks.8")))
                score += 30; // SDXL-specific input blocks.
            if (AnyMatch(SdxlDownAttn)) score += 30;
            if (AnyMatch(SdxlUpAttn)) score += 20;
            // totalKeys counts every tensor, not blocks, so text-encoder keys and alpha entries
            // push a file toward the SDXL bonus as well.
            if (totalKeys > 1500) score += 25;
            else if (totalKeys > 1000) score += 10;
            subscores["sdxl"] = score;
        }
        {
            // SD1.5: kohya 'lora_unet_*' keys, the single-encoder
            // 'lora_te_*' keys, input_blocks with a small key count, and
            // the 600..900 key-count window.
            var score = 0;
            if (AnyKey(k => k.Contains("lora_unet_") && !k.Contains("lora_unet_layers_")))
                score += 30;
            if (AnyKey(k => k.Contains("lora_te_") && !k.Contains("lora_te1_") && !k.Contains("lora_te2_")))
                score += 20;
            if (AnyKey(k => k.Contains("input_blocks")) && totalKeys < 1000) score += 20;
            if (totalKeys is >= 600 and <= 900) score += 15;
            subscores["sd15"] = score;
        }

        // Downgrade the broad SD1.5, Wan and Flux scores when a more specific
        // family has already scored strongly. Klein shares the Flux keyspace, so
        // its exact 5/20 or 8/24 layout outweighs the Flux anchors.
        if (subscores["zimage"] > 40) subscores["sd15"] -= 30;
        if (subscores["flux"] > 40) subscores["sd15"] -= 30;
        if (subscores["krea2"] > 40) subscores["wan21"] -= 20;
        if (subscores["krea2"] > 40) subscores["sd15"] -= 30;
        if (subscores["ltx-video"] > 40) subscores["sd15"] -= 30;
        if (subscores["klein-4b"] >= 80 || subscores["klein-9b"] >= 80) subscores["flux"] -= 30;

        // MaxBy returns the first entry among equal maxima, so a tie is settled by the order the
        // scores were inserted, with Krea 2 first.
        var top = subscores.MaxBy(kv => kv.Value);
        // Below 20 is treated as no family found; for example, a file whose best score is a lone
        // 15 from the SD1.5 key-count window becomes "llm" or "unknown".
        if (top.Value < 20)
        {
            // No image/video family scored: LLM LoRAs carry both the
            // 'self_attn.q_proj' and 'mlp.gate_proj' keys.
            if (AnyKey(k => k.Contains("self_attn.q_proj") || k.Contains("self_attn_q_proj"))
                && AnyKey(k => k.Contains("mlp.gate_proj") || k.Contains("mlp_gate_proj")))
                return ("llm", Confidence.Medium, "keys");
            return ("unknown", Confidence.Low, "fallback");
        }
        // Thresholds: 50 or more is High, 30..49 is Medium, and 20..29 is Low.
        var conf = top.Value switch
        {
            >= 50 => Confidence.High,
            >= 30 => Confidence.Medium,
            _ => Confidence.Low,
        };
        return (top.Key, conf, "keys");
    }

    // Format detection is purely key-name driven (the inner adapter shape
    // doesn't change what the user-facing format name says).

    public static string DetectFormat(IReadOnlyList<string> keys)
    {
        // LyCORIS variants first, each by its most specific anchor keys.
        if (keys.Any(k => k.Contains(".lokr_w1") || k.Contains(".lokr_w2"))) return "lokr";
        // Any LoKR key wins over these checks, so a file mixing LoKR and LoHa tensors is reported
        // as "lokr".
        if (keys.Any(k => k.Contains(".hada_w1_a") || k.Contains(".hada_w2_a")
            || k.Contains(".hada_w1_b") || k.Contains(".hada_w2_b"))) return "loha";
        if (keys.Any(k => k.Contains(".glora_a") || k.Contains(".glora_b")
            || k.Contains(".glora_c") || k.Contains(".glora_d"))) return "glora";
        // GLoRA saved with .a1.weight / .b1.weight adapter keys.
        if (keys.Any(k => k.EndsWith(".a1.weight")))
            if (keys.Any(k => k.EndsWith(".b1.weight"))) return "glora";
        // Only keys that end exactly in ".oft_blocks" count; a suffixed name such as
        // ".oft_blocks.weight" does not.
        if (keys.Any(k => k.EndsWith(".oft_blocks"))) return "oft";
        // Kohya first (lora_unet_X_Y convention is the most common on Civitai).
        var kohya = keys.Any(k => (k.StartsWith("lora_unet_") || k.StartsWith("lora_transformer_")
                                   || k.StartsWith("lora_te")) && HasAdapterSuffix(k));
        var peft = keys.Any(k => (k.StartsWith("diffusion_model.") || k.StartsWith("transformer."))
                                 && (k.Contains(".lora_A.") || k.Contains(".lora_B.")
                                     || k.Contains(".lora_down") || k.Contains(".lora_up")));
        // Fallback: any other dotted key with .lora_A. / .lora_B. outside
        // the kohya prefixes counts as PEFT.
        if (!peft)
            peft = keys.Any(k =>
                k.Contains('.')
                && !k.StartsWith("lora_unet_") && !k.StartsWith("lora_transformer_")
                && (k.Contains(".lora_A.") || k.Contains(".lora_B.")));
        // Kohya is checked before PEFT, so a file that satisfies both reports "kohya".
        if (kohya) return "kohya";
        if (peft) return "peft";
        return "unknown";
    }
    /// <summary>
    /// The ".alpha" suffix alone is enough, so a lora_-prefixed key that ends in ".alpha" marks the
    /// file as kohya even if no down/up tensor is present.
    /// </summary>
    internal static bool HasAdapterSuffix(string k) => k.Contains(".lora_down") || k.Contains(".lora_up") || k.EndsWith(".alpha") || k.Contains(".lora_A") || k.Contains(".lora_B");

    // Classifies the LoRA variant by probing for sub-tensor keys that
    // are unique to each variant's tensor structure. Order matters:
    //
    //   LoKR  -> *.lokr_w1
    //   LoHa  -> *.hada_w1_a / *.hada_w2_a (Hadamard product)
    //   GLoRA -> *.glora_a / *.glora_b, or *.a1.weight + *.b1.weight
    //   OFT   -> *.oft_blocks (orthogonal finetuning)
    //   DoRA  -> *.dora_scale (decomposed LoRA magnitude vector)
    //   LoRA  -> default (plain AB pairs with optional alpha)

    public static string DetectVariant(IReadOnlyList<string> keys)
    {
        // LoKR: every LoKR LoRA carries these by design.
        if (keys.Any(k => k.Contains(".lokr_w1"))) return "LoKR";
        // LoHa: Hadamard product — four-tensor structure.
        if (keys.Any(k => k.Contains(".hada_w1_a") || k.Contains(".hada_w2_a"))) return "LoHa";
        // GLoRA: nested low-rank.
        if (keys.Any(k => k.Contains(".glora_a") || k.Contains(".glora_b"))) return "GLoRA";
        // GLoRA saved with .a1.weight / .b1.weight adapter keys.
        if (keys.Any(k => k.EndsWith(".a1.weight")))
            if (keys.Any(k => k.EndsWith(".b1.weight"))) return "GLoRA";
        // OFT (orthogonal finetuning).
        if (keys.Any(k => k.EndsWith(".oft_blocks"))) return "OFT";
        // DoRA: only surfaces when no specific-variant signal above fired.
        if (keys.Any(k => k.EndsWith(".dora_scale"))) return "DoRA";
        // Also the result for an empty key list, so an unrecognised file is still reported as
        // plain LoRA.
        return "LoRA";
    }
}
