/*
 * Identifies a model file from its parsed header and returns a ModelInfo holding a family string,
 * a ModelKind, a confidence and the method that decided it. The GGUF and pickled-torch entry
 * points first try their own quick markers. Both then hand their tensors to Classify as a
 * SafetensorsHeader, so one set of key rules serves every format. Classify is an ordered chain of
 * probes where the first match returns, so moving a probe can change results for files that carry
 * several markers. Diffusion spines are probed once per key prefix, followed by fallback VAE and
 * text-encoder probes. File and folder names only refine a key-based result through
 * LoraClassifier.MapArchString, and the static tables are read-only.
 */
using System.Text.Json;

namespace DranoVia.Core;

/// <summary>
/// Identify model family, kind, LoRA format, and LoRA variant from a parsed safetensors header.
/// Detection is keys-first: tensor names and shapes decide, metadata (modelspec.architecture)
/// only disambiguates families that share a key scheme, and file or folder names refine
/// auxiliary components whose keys alone name no family.
/// </summary>
public static class ModelClassifier
{
    public const int Version = 16;

    /// <summary>
    /// Classify a parsed GGUF file. A header carrying its own tensor map that is not in the
    /// llama.cpp layout goes through the full safetensors key classifier. Otherwise the file
    /// falls back to its general.architecture string: LoRA adapters are recognized from their
    /// adapter metadata, audio arches map to their AudioEncoder / AudioModel kinds, diffusion
    /// arches map to their families (a file-name hint wins), t5 and clip/bert families map to
    /// TextEncoder, and everything else is a language model.
    /// </summary>
    public static ModelInfo ClassifyGguf(GgufHeader header, string? filePath = null)
    {
        // A null architecture becomes the empty string, so every later Contains test fails and an
        // otherwise unmatched file ends at the Unknown(Llm) return at the bottom.
        string arch = (header.Architecture ?? "").ToLowerInvariant();
        // With no path the file name is empty, so the "mmproj", "umt5", "t5xxl" and encoder hints
        // never match and MapArchString is only ever asked about an empty string.
        string fileName = Path.GetFileNameWithoutExtension(filePath ?? "").ToLowerInvariant();
        // The key classifier is tried only when the GGUF has tensors and not one of them uses a
        // llama.cpp-style name; a single "blk." or "token_embd.weight" key is enough to skip it.
        if (header.Tensors.Count > 0 && !IsLlamaCppLayout(header.Tensors.Keys))
        {
            // The GGUF metadata and tensor map are reused as they are, so shape-based probes in
            // Classify see the GGUF's own recorded shapes.
            var adapted = new SafetensorsHeader { Metadata = header.Metadata, Tensors = header.Tensors };
            ModelInfo keyed = Classify(adapted, filePath);
            // A key result is kept only when it names a family; a result whose family is "unknown"
            // is dropped even if its kind was found, and the metadata-based checks below run
            // instead.
            if (keyed.Family != "unknown")
            {
                // Only the plain "keys" method is relabelled "gguf-keys", so the caller can tell a
                // key match from a GGUF header; "metadata" and "filename" results keep their
                // label.
                return keyed with { Method = keyed.Method == "keys" ? "gguf-keys" : keyed.Method };
            }
        }
        // LoRA adapter GGUFs carry the adapter.type metadata key (Flux, Qwen-Image, ...).
        if (header.Metadata.ContainsKey("adapter.type")
            || (header.Metadata.TryGetValue("general.type", out string? ggType) && ggType == "adapter"))
        {
            // The family comes from the file name when it maps to one, else from the sanitized
            // architecture; an empty architecture with no mappable name gives "unknown" through
            // SanitizeFamily.
            return new ModelInfo { Family = LoraClassifier.MapArchString(fileName) ?? SanitizeFamily(arch), Kind = ModelKind.Lora, LoraFormat = "gguf", Confidence = Confidence.Medium, Method = "gguf" };
        }
        // The projector flag is computed here but tested only after the audio and diffusion
        // branches, so an "mmproj" file whose architecture is a diffusion name is still reported
        // as a diffusion model.
        bool isProj = fileName.Contains("mmproj");
        (string family, ModelKind kind)? byArch = arch switch
        {
            "whisper" => ("whisper", ModelKind.AudioEncoder),
            "chatterbox" or "chatterbox-s3gen" => ("chatterbox", ModelKind.AudioModel),
            "vibevoice" => ("vibevoice", ModelKind.AudioModel),
            "wavtokenizer-dec" => ("wavtokenizer", ModelKind.AudioModel),
            "qwen3tts" => ("qwen3tts", ModelKind.AudioModel),
            "pockettts" => ("pockettts", ModelKind.AudioModel),
            "audiocpp" => (SanitizeFamily(header.Metadata.GetValueOrDefault("audiocpp.model_spec.family", "audiocpp")), ModelKind.AudioModel),
            _ => null,
        };
        // An audio architecture returns at once with High confidence; for "audiocpp" the family is
        // read from metadata, falls back to "audiocpp" and is sanitized.
        if (byArch is { } match)
        {
            return new ModelInfo { Family = match.family, Kind = match.kind, Confidence = Confidence.High, Method = "gguf" };
        }
        // Diffusion-model arch strings; a family resolved from the file name takes precedence.
        bool isDiffusion = arch is "flux" or "sdxl" or "aura" or "ltxv" or "sd3" or "sd1"
            or "wan" or "hyvid" or "lumina2" or "hidream" or "cosmos" or "qwen_image" or "qwenimage";
        // The entry test combines exact names with substring markers, so longer architecture
        // strings that only contain a marker also reach the diffusion branch.
        if (isDiffusion || arch.Contains("chroma") || arch.Contains("seedvr") || arch.Contains("zimage")
            || arch.Contains("z_image") || arch.Contains("hunyuan_image") || arch.Contains("hunyuanimage")
            || arch.Contains("ace_step") || arch.Contains("acestep") || arch.Contains("omnigen")
            || arch.Contains("pixart") || arch.Contains("auraflow") || arch.Contains("kandinsky")
            || arch.Contains("krea") || arch.Contains("minimax") || arch.Contains("mochi")
            || arch.Contains("cogvideo") || arch.Contains("cascade"))
        {
            // The file-name hint is looked up before the switch so it can override the
            // architecture mapping below.
            string? fileArch = LoraClassifier.MapArchString(fileName);
            // Arms are tried top to bottom, so a string containing "aura" becomes "auraflow"
            // before the later substring arms are looked at. Every entry marker except "cascade"
            // has its own arm, which means only the "cascade" marker falls through to the default
            // "stable-cascade" arm.
            string family = arch switch
            {
                "flux" => "flux",
                "sd3" => "sd3",
                "sdxl" => "sdxl",
                "sd1" => "sd15",
                _ when arch.Contains("aura") => "auraflow",
                "hyvid" => "hunyuan-video",
                "ltxv" => "ltx-video",
                "wan" => "wan21",
                "lumina2" => "lumina2",
                "cosmos" => "cosmos",
                "hidream" => "hidream",
                "qwen_image" or "qwenimage" => "qwen-image",
                _ when arch.Contains("chroma") => "chroma",
                _ when arch.Contains("seedvr") => "seedvr2",
                _ when arch.Contains("zimage") || arch.Contains("z_image") => "zimage",
                _ when arch.Contains("hunyuan_image") || arch.Contains("hunyuanimage") => "hunyuan-image",
                _ when arch.Contains("ace_step") || arch.Contains("acestep") => "ace-step",
                _ when arch.Contains("omnigen") => "omnigen2",
                _ when arch.Contains("pixart") => "pixart",
                _ when arch.Contains("kandinsky") => "kandinsky5",
                _ when arch.Contains("krea") => "krea2",
                _ when arch.Contains("minimax") => "minimax-h3",
                _ when arch.Contains("mochi") => "mochi",
                _ when arch.Contains("cogvideo") => "cogvideox",
                _ => "stable-cascade",
            };
            // A file-name family wins and is marked Medium/"filename"; otherwise the architecture
            // family gets only Low/"gguf". For example, architecture "wan" with an unmappable name
            // gives "wan21" at Low.
            return new ModelInfo { Family = fileArch ?? family, Kind = ModelKind.DiffusionModel, Confidence = fileArch != null ? Confidence.Medium : Confidence.Low, Method = fileArch != null ? "filename" : "gguf" };
        }
        if (isProj)
        {
            // A multimodal projector pairs with a specific LM: kind comes from the file name,
            // family from the LM architecture in general.architecture.
            return new ModelInfo { Family = SanitizeFamily(arch), Kind = ModelKind.Llm, Confidence = Confidence.Medium, Method = "gguf" };
        }
        // umt5 is tested before the general T5 rule because any string containing "umt5" also
        // contains "t5" and would otherwise be labelled "t5-xxl". The basename test ignores case,
        // but architecture and file name are already lowercase.
        if (arch.Contains("umt5") || fileName.Contains("umt5")
            || header.Metadata.GetValueOrDefault("general.basename", "").Contains("umt5", StringComparison.OrdinalIgnoreCase))
        {
            return new ModelInfo { Family = "umt5", Kind = ModelKind.TextEncoder, Confidence = Confidence.High, Method = "gguf" };
        }
        // Any architecture containing "t5" lands here, as do file names with the "t5xxl" or
        // "t5-v1" hints, and all of them get the single family "t5-xxl".
        if (arch.Contains("t5") || fileName.Contains("t5xxl") || fileName.Contains("t5-v1"))
        {
            return new ModelInfo { Family = "t5-xxl", Kind = ModelKind.TextEncoder, Confidence = Confidence.High, Method = "gguf" };
        }
        // Encoder hints in the file name make the file a TextEncoder while keeping the sanitized
        // architecture as its family, so a "qwen2" architecture in "qwen_text_encoder.gguf"
        // becomes TextEncoder/"qwen2".
        if (fileName.Contains("text_encoder") || fileName.Contains("_encoder") || fileName.Contains("clip_"))
        {
            return new ModelInfo { Family = SanitizeFamily(arch), Kind = ModelKind.TextEncoder, Confidence = Confidence.Medium, Method = "gguf" };
        }
        // Both "bert" and any architecture containing "clip" are reported as "clip-l"; the width
        // of the encoder is not checked.
        if (arch is "clip" or "bert" || arch.Contains("clip"))
        {
            return new ModelInfo { Family = "clip-l", Kind = ModelKind.TextEncoder, Confidence = Confidence.Medium, Method = "gguf" };
        }
        // Anything still unmatched with a non-empty architecture becomes an Llm named by that
        // architecture.
        if (arch.Length > 0)
        {
            // Any other declared architecture is surfaced as the language model it is, keeping
            // the declared architecture as the family.
            return new ModelInfo { Family = SanitizeFamily(arch), Kind = ModelKind.Llm, Confidence = Confidence.High, Method = "gguf" };
        }
        // Only an empty architecture gets this far, and the Unknown result keeps the Llm kind.
        return ModelInfo.Unknown(ModelKind.Llm);
    }

    // Tensor names of the llama.cpp layout: a file with these keys is an llama.cpp-native
    // weight file and does not go through the safetensors key classifier.
    static bool IsLlamaCppLayout(IEnumerable<string> keys) =>
        keys.Any(k =>
            k.StartsWith("blk.", StringComparison.Ordinal)
            || k.StartsWith("enc.blk.", StringComparison.Ordinal)
            || k.StartsWith("dec.blk.", StringComparison.Ordinal)
            || k.StartsWith("v.blk.", StringComparison.Ordinal)
            || k is "token_embd.weight" or "output_norm.weight");

    /// <summary>
    /// Classify a parsed TorchPickle header. Pickled checkpoints carry no metadata, so this is
    /// keys-only: a SafetensorsHeader with placeholder tensors is synthesized from the extracted
    /// tensor keys so the safetensors key classifier applies unchanged. Pickled globals and
    /// strings identify a few formats up front; whole-model checkpoints, VAEs and annotator
    /// files are recognized afterwards when the key classifier finds nothing.
    /// <paramref name="filePath"/>, when supplied, enables file-name resolution; null leaves
    /// detection keys-only.
    /// </summary>
    public static ModelInfo ClassifyTorch(TorchPickle pickle, string? filePath = null)
    {
        // Pickled checkpoints give only tensor names, so every key test below depends on this
        // collection alone.
        IReadOnlyCollection<string> keyList = pickle.TensorKeys();
        string fileName = Path.GetFileNameWithoutExtension(filePath ?? "").ToLowerInvariant();
        // The file-name family is looked up once but consulted only by the checkpoint and VAE
        // fallbacks after Classify; an empty name skips the lookup and leaves it null.
        string? arch = fileName.Length > 0 ? LoraClassifier.MapArchString(fileName) : null;

        // Full Ultralytics YOLO models carry their architecture in the pickled model class.
        if (pickle.Globals.FirstOrDefault(g => g.StartsWith("ultralytics.nn.tasks ", StringComparison.Ordinal)) is { } yoloGlobal)
        {
            // The YOLO task is read from the end of the pickled class global, and any other class
            // in that module counts as "yolo-detect". The trailing space in the prefix makes the
            // test match the module name exactly and not a longer module that merely begins the
            // same way.
            return new ModelInfo
            {
                Family = yoloGlobal.EndsWith("SegmentationModel", StringComparison.Ordinal) ? "yolo-segment"
                       : yoloGlobal.EndsWith("PoseModel", StringComparison.Ordinal) ? "yolo-pose"
                       : yoloGlobal.EndsWith("ClassificationModel", StringComparison.Ordinal) ? "yolo-classify"
                       : "yolo-detect",
                Kind = ModelKind.Detector, Confidence = Confidence.High, Method = "keys",
            };
        }
        // FILM's TorchScript module namespace.
        if (pickle.Globals.Any(g => g.StartsWith("__torch__.interpolator ", StringComparison.Ordinal)))
        {
            // These global- and string-based checks run before any key test because these pickles
            // are recognized by what they import, not by their tensor names.
            return new ModelInfo { Family = "film", Kind = ModelKind.Detector, Confidence = Confidence.High, Method = "keys" };
        }

        // RVC voice models pair a `weight` state dict with `f0`/`sr`/`config` entries.
        if (pickle.Strings.Contains("f0") && pickle.Strings.Contains("sr")
            && pickle.Strings.Contains("weight") && pickle.Strings.Contains("config"))
        {
            // All four pickled strings must be present; a pickle with only some of them goes on to
            // the key tests.
            return new ModelInfo { Family = "rvc", Kind = ModelKind.AudioModel, Confidence = Confidence.High, Method = "keys" };
        }

        // SAM2.
        if (keyList.Any(k => k.StartsWith("memory_attention.", StringComparison.Ordinal))
            || keyList.Any(k => k.StartsWith("sam_mask_decoder.", StringComparison.Ordinal)))
        {
            // SAM2 is tested before the original SAM rule, so a file carrying a SAM2 marker
            // together with "image_encoder." and "mask_decoder." keys is reported as "sam2".
            return new ModelInfo { Family = "sam2", Kind = ModelKind.Detector, Confidence = Confidence.High, Method = "keys" };
        }

        // Original SAM / SAM-HQ.
        if (keyList.Any(k => k.StartsWith("image_encoder.", StringComparison.Ordinal))
            && keyList.Any(k => k.StartsWith("mask_decoder.", StringComparison.Ordinal)))
        {
            // Both namespaces are required; an image encoder alone does not make a SAM file.
            return new ModelInfo { Family = "sam", Kind = ModelKind.Detector, Confidence = Confidence.High, Method = "keys" };
        }

        // Synthesize the header object the safetensors pass expects.
        var placeholder = new TensorInfo("", new[] { -1L, -1L, -1L });
        // Metadata is empty, so LoRA families come from keys only and the modelspec and model_type
        // refinements in Classify never apply.
        var header = new SafetensorsHeader
        {
            Metadata = new Dictionary<string, string>(),
            Tensors = keyList.ToDictionary(k => k, _ => placeholder),
        };

        ModelInfo info = Classify(header, filePath);
        // The key result is kept if either its family or its kind was found; only a fully unknown
        // result falls through to the pickle-specific fallbacks below.
        if (info.Family != "unknown" || info.Kind != ModelKind.Unknown)
        {
            return info;
        }

        // A whole-model checkpoint whose spine the key classifier did not recognize.
        if (keyList.Any(k => k.StartsWith("model.diffusion_model.", StringComparison.Ordinal)))
        {
            // A diffusion-model spine that no probe recognized is still a Checkpoint. Its family
            // comes from the file name at Medium/"filename", or is "unknown" at Low/"keys".
            return new ModelInfo { Family = arch ?? "unknown", Kind = ModelKind.Checkpoint, Confidence = arch != null ? Confidence.Medium : Confidence.Low, Method = arch != null ? "filename" : "keys" };
        }

        // Standalone or wrapped VAE.
        if (keyList.Any(k => k.StartsWith("first_stage_model.", StringComparison.Ordinal))
            || (keyList.Contains("decoder.conv_in.weight") && keyList.Contains("encoder.conv_in.weight")))
        {
            // A VAE with no file-name family defaults to "sd" at Medium; the method records
            // whether the name or the keys decided it.
            return new ModelInfo { Family = arch ?? "sd", Kind = ModelKind.Vae, Confidence = Confidence.Medium, Method = arch != null ? "filename" : "keys" };
        }

        // Auxiliary annotator files are identified by their file names.
        if (Annotators.Any(a => fileName.StartsWith(a, StringComparison.Ordinal)))
        {
            return new ModelInfo { Family = "controlnet-aux", Kind = ModelKind.Detector, Confidence = Confidence.Medium, Method = "filename" };
        }
        return ModelInfo.Unknown();
    }

    /// <summary>
    /// Keeps letters, digits, '-', '.' and '_' and drops everything else, so "llama 3/instruct"
    /// becomes "llama3instruct"; a string left empty becomes "unknown".
    /// </summary>
    static string SanitizeFamily(string arch)
    {
        string cleaned = new string(arch.Where(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_').ToArray());
        return cleaned.Length != 0 ? cleaned : "unknown";
    }

    /// <summary>
    /// Classify a parsed safetensors header by its tensor keys and shapes; metadata and
    /// <paramref name="filePath"/> only refine the result.
    /// </summary>
    public static ModelInfo Classify(SafetensorsHeader header, string? filePath = null)
    {
        // The keys are copied into a list once, because the probes below scan it many times with
        // Contains and Any.
        List<string> keys = header.Tensors.Keys.ToList();
        // A header with no tensors cannot be classified by keys, and metadata alone is not
        // consulted.
        if (keys.Count == 0)
        {
            return ModelInfo.Unknown();
        }

        // Textual-inversion embeddings.
        if (keys.Contains("string_to_param")
            || (keys.Count <= 2 && keys.All(k => k is "clip_l" or "clip_g" or "emb_params" or "t5xxl" or "llama")))
        {
            // "clip_l" or "emb_params" suggests "sd15", and "clip_g" then overrides it, so
            // {clip_l, clip_g} gives "sdxl", while a lone "t5xxl" or "llama" key leaves the family
            // "unknown".
            string embeddingFamily = keys.Any(k => k is "clip_l" or "emb_params") ? "sd15" : "unknown";
            if (keys.Contains("clip_g"))
            {
                embeddingFamily = "sdxl";
            }
            return new ModelInfo { Family = embeddingFamily, Kind = ModelKind.Embedding, Confidence = Confidence.Medium, Method = "keys" };
        }

        // FLUX IP-Adapters.
        if (keys.Any(k => k.Contains("ip_adapter_double_stream", StringComparison.Ordinal))
            || keys.Any(k => k.StartsWith("ip_adapter_proj_model.", StringComparison.Ordinal)))
        {
            // IP-Adapter checks come before the LoRA test, so these adapter files are never
            // labelled as LoRAs.
            return new ModelInfo { Family = "flux", Kind = ModelKind.IpAdapter, Confidence = Confidence.High, Method = "keys" };
        }

        // XLabs FLUX LoRAs.
        if (keys.Any(k => k.Contains(".processor.proj_lora", StringComparison.Ordinal) || k.Contains(".processor.qkv_lora", StringComparison.Ordinal)))
        {
            // This runs before the generic LoRA test, which fixes the format as "xlabs" and the
            // family as "flux" whatever LoraClassifier would infer.
            return new ModelInfo { Family = "flux", Kind = ModelKind.Lora, LoraFormat = "xlabs", LoraVariant = "LoRA", Confidence = Confidence.High, Method = "keys" };
        }

        // LoRA adapters (kohya, PEFT, LyCORIS, OFT, ...).
        string format = LoraClassifier.DetectFormat(keys);
        // Any one signal makes the file a LoRA: a detected format, one key with an adapter suffix,
        // or paired ".A" and ".B" keys. Because this test is broad and runs early, later probes
        // only see files with none of these keys.
        if (format != "unknown" || keys.Any(HasLoraAdapterSuffix)
            || (keys.Any(k => k.EndsWith(".A")) && keys.Any(k => k.EndsWith(".B"))))
        {
            // A family declared in metadata is trusted first at High/"metadata"; otherwise
            // DetectFromKeys supplies the family, confidence and method together.
            string? fromMeta = LoraClassifier.DetectFromMetadata(header.Metadata);
            (string fam, Confidence conf, string method) =
                fromMeta != null ? (fromMeta, Confidence.High, "metadata") : LoraClassifier.DetectFromKeys(keys);
            string? variant = LoraClassifier.DetectVariant(keys);
            // BOFT's oft_blocks are rank-4; legacy OFT's are not.
            if (variant == "OFT" && header.Tensors.FirstOrDefault(t => t.Key.EndsWith(".oft_blocks")).Value?.Shape.Length == 4)
            {
                // Only the first key ending ".oft_blocks" is checked; if no such key exists the
                // shape lookup is null and the variant stays "OFT".
                variant = "BOFT";
            }
            // An "unknown" format is stored as null, so suffix-only LoRAs carry no format string.
            return new ModelInfo { Family = fam, Kind = ModelKind.Lora, LoraFormat = format == "unknown" ? null : format, LoraVariant = variant, Confidence = conf, Method = method };
        }

        // ControlNet state dicts.
        if (keys.Contains("lora_controlnet") || keys.Contains("controlnet_cond_embedding.conv_in.weight") || keys.Contains("controlnet_blocks.0.weight")
            || keys.Contains("control_model.zero_convs.0.0.weight") || keys.Contains("zero_convs.0.0.weight") || keys.Contains("after_proj_list.18.bias"))
        {
            return new ModelInfo { Family = "controlnet", Kind = ModelKind.ControlNet, Confidence = Confidence.High, Method = "keys" };
        }

        // FLUX.1 Redux style model.
        if (keys.Contains("redux_down.weight") || keys.Contains("redux_up.weight")
            || (header.Metadata.TryGetValue("modelspec.architecture", out string? reduxArch) && reduxArch.Contains("redux", StringComparison.OrdinalIgnoreCase)))
        {
            return new ModelInfo { Family = "flux", Kind = ModelKind.StyleModel, Confidence = Confidence.High, Method = "keys" };
        }

        // Legacy single-file style model.
        if (keys.Contains("style_embedding"))
        {
            return new ModelInfo { Family = "sd15", Kind = ModelKind.StyleModel, Confidence = Confidence.Medium, Method = "keys" };
        }

        // CLIP vision towers; the patch embedding width names the variant.
        if (header.Tensors.TryGetValue("vision_model.embeddings.patch_embedding.weight", out TensorInfo? visionPatch)
            && !keys.Any(k => k.Contains("text_model."))
            && !keys.Any(k => k.StartsWith("model.layers.", StringComparison.Ordinal)))
        {
            // The first dimension of the patch embedding picks the variant, so 1152 gives "siglip"
            // and 1664 gives "vit-bigg"; any other width, including the -1 placeholder, gives
            // "clip-vision".
            string family = visionPatch.Shape[0] switch { 1024 => "vit-l", 1152 => "siglip", 1280 => "vit-h", 1664 => "vit-bigg", _ => "clip-vision" };
            return new ModelInfo { Family = family, Kind = ModelKind.ClipVision, Confidence = Confidence.High, Method = "keys" };
        }

        // OpenCLIP vision towers (fused attention in `transformer.resblocks.N.`).
        if (keys.Any(k => k.StartsWith("visual.transformer.resblocks.", StringComparison.Ordinal)))
        {
            return new ModelInfo { Family = "clip-vision", Kind = ModelKind.ClipVision, Confidence = Confidence.Medium, Method = "keys" };
        }

        // IP-Adapter image projections and adapters.
        if (keys.Any(k => k.StartsWith("ip_adapter.", StringComparison.Ordinal))
            || keys.Any(k => k.StartsWith("image_proj.", StringComparison.Ordinal))
            || keys.Any(k => k.EndsWith(".to_k_ip.weight", StringComparison.Ordinal)))
        {
            // "ipadapter" is one of the generic families, so RefineAuxWithPath may rename it from
            // the file name or, failing that, from a parent folder.
            return RefineAuxWithPath(new ModelInfo { Family = "ipadapter", Kind = ModelKind.IpAdapter, Confidence = Confidence.High, Method = "keys" }, filePath);
        }

        // Florence-2.
        if (keys.Contains("image_pos_embed.row_embeddings.weight"))
        {
            return new ModelInfo { Family = "florence-2", Kind = ModelKind.Llm, Confidence = Confidence.High, Method = "keys" };
        }

        // TAESD-style tiny autoencoders.
        if (keys.Contains("taesd_decoder.1.weight")
            || (header.Tensors.TryGetValue("decoder.1.weight", out TensorInfo? taeDecoder) && taeDecoder.Shape.Length == 4 && keys.Count < 400
                && keys.All(k => k.StartsWith("decoder.", StringComparison.Ordinal) || k.StartsWith("encoder.", StringComparison.Ordinal)
                    || k.StartsWith("taesd_", StringComparison.Ordinal) || k is "vae_scale" or "vae_shift")))
        {
            return RefineAuxWithPath(new ModelInfo { Family = "tae", Kind = ModelKind.VaeApprox, Confidence = Confidence.High, Method = "keys" }, filePath);
        }

        // wav2vec2 audio encoders.
        if (keys.Contains("encoder.layer_norm.bias") || keys.Contains("wav2vec2.encoder.layer_norm.bias"))
        {
            // The width is read only from the unprefixed key, so a file with only the "wav2vec2."
            // form gets width 0 and the plain "wav2vec2" family; width 768 gives "wav2vec2-base".
            long width = header.Tensors.TryGetValue("encoder.layer_norm.bias", out TensorInfo? norm) ? norm.Shape[0] : 0;
            return new ModelInfo { Family = width == 768 ? "wav2vec2-base" : "wav2vec2", Kind = ModelKind.AudioEncoder, Confidence = Confidence.High, Method = "keys" };
        }

        // Whisper: with its decoder it is the whole speech model, without it the encoder.
        if (keys.Contains("model.encoder.embed_positions.weight"))
        {
            // The decoder token embedding decides the kind: with it the file is a full AudioModel,
            // without it an AudioEncoder.
            return new ModelInfo { Family = "whisper", Kind = keys.Contains("model.decoder.embed_tokens.weight") ? ModelKind.AudioModel : ModelKind.AudioEncoder, Confidence = Confidence.High, Method = "keys" };
        }

        // Speech, music and audio-codec models.
        string? audio =
            keys.Contains("cond_enc.perceiver.pre_attention_query") || keys.Contains("cond_enc.spkr_enc.weight") ? "chatterbox"
            : keys.Any(k => k.StartsWith("speaker_encoder.xvector.block1.tdnnd1.", StringComparison.Ordinal)) ? "chatterbox"
            : keys.Any(k => k.StartsWith("ema_model.transformer.text_embed.text_blocks.", StringComparison.Ordinal)) ? "f5-tts"
            : keys.Contains("tts_eos_classifier.weight") || keys.Any(k => k.StartsWith("model.acoustic_tokenizer.", StringComparison.Ordinal)) ? "vibevoice"
            : keys.Contains("model.embed_audio_tokens.embed_audio_tokens.weight") || keys.Contains("audio_lm_head.weight") ? "higgs-audio"
            : keys.Contains("decoder.layers.0.mlp.wi_fused.weight") ? "dia"
            : keys.Any(k => k.StartsWith("base_lm.", StringComparison.Ordinal)) && keys.Contains("stop_head.weight") ? "voxcpm"
            : keys.Any(k => k.StartsWith("prefix_conditioner.", StringComparison.Ordinal)) && keys.Any(k => k.Contains(".mixer.in_proj.weight")) ? "zonos"
            : keys.Contains("rotary_embed.freqs") && keys.Any(k => k.StartsWith("band_split.to_features.", StringComparison.Ordinal)) ? "roformer-separation"
            : keys.Contains("encoder.layers.0.conv.depthwise_conv.weight") ? "parakeet"
            : keys.Contains("decoder.layers.1.lstm.weight_hh_l0") && keys.Any(k => k.StartsWith("quantizer.", StringComparison.Ordinal))
                ? (keys.Any(k => k.StartsWith("encoder_transformer.", StringComparison.Ordinal)) ? "mimi" : "encodec")
            : null;
        if (audio != null)
        {
            return new ModelInfo { Family = audio, Kind = ModelKind.AudioModel, Confidence = Confidence.High, Method = "keys" };
        }

        // Model patches that ride on a base diffusion model.
        string? patch =
            keys.Any(k => k.EndsWith("control_model.input_hint_block.0.weight")) ? "supir"
            : keys.Contains("controlnet_patch_embedding.weight") ? "uni3c"
            : keys.Contains("controlnet_blocks.0.y_rms.weight") ? "qwen-blockwise-controlnet"
            : keys.Contains("audio_proj.proj1.weight") && keys.Any(k => k.Contains("audio_cross_attn")) ? "multitalk"
            : keys.Contains("feature_embedder.mid_layer_norm.bias") ? "uso"
            : keys.Any(k => k.StartsWith("pulid_ca.", StringComparison.Ordinal)) ? "pulid"
            : keys.Contains("control_all_x_embedder.2-1.weight") ? "zimage-fun-controlnet"
            : keys.Any(k => k.EndsWith("duration_head.attention_pooler.query_tokens")) ? "ltx-duration-head"
            : null;
        if (patch != null)
        {
            return new ModelInfo { Family = patch, Kind = ModelKind.ModelPatch, Confidence = Confidence.High, Method = "keys" };
        }

        // DINOv2 / DINOv3 vision backbones.
        string? dino =
            keys.Contains("encoder.layer.39.layer_scale2.lambda1") ? "dinov2-giant"
            : keys.Contains("encoder.layer.23.layer_scale2.lambda1") ? "dinov2-large"
            : keys.Contains("layer.0.mlp.gate_proj.weight") && keys.Contains("layer.31.norm1.weight") ? "dinov3-vith"
            : keys.Contains("layer.23.attention.o_proj.bias") ? "dinov3-large"
            : null;
        if (dino != null)
        {
            return new ModelInfo { Family = dino, Kind = ModelKind.ClipVision, Confidence = Confidence.High, Method = "keys" };
        }

        // Depth Anything.
        if (keys.Any(k => k.StartsWith("depth_head.", StringComparison.Ordinal))
            || keys.Any(k => k.Contains("backbone.pretrained.blocks.", StringComparison.Ordinal)))
        {
            return new ModelInfo
            {
                Family = keys.Any(k => k.Contains("output_conv2_aux", StringComparison.Ordinal) || k.Contains("sky_output_conv2", StringComparison.Ordinal) || k.Contains("camera_token", StringComparison.Ordinal))
                    ? "depth-anything-3" : "depth-anything",
                Kind = ModelKind.Detector,
                Confidence = Confidence.High,
                Method = "keys",
            };
        }

        // Frame-interpolation and optical-flow models.
        if (keys.Any(k => k.StartsWith("amt_", StringComparison.Ordinal)) && keys.Any(k => k.StartsWith("flow_estimator.", StringComparison.Ordinal)))
        {
            // Both namespaces are required here, which is what separates this interpolator from
            // the optical-flow rule that follows.
            return new ModelInfo { Family = "gimm-vfi", Kind = ModelKind.Detector, Confidence = Confidence.High, Method = "keys" };
        }
        // The update block must be paired with either a context network or a feature encoder.
        if (keys.Any(k => k.StartsWith("update_block.", StringComparison.Ordinal)) && (keys.Any(k => k.StartsWith("cnet.", StringComparison.Ordinal)) || keys.Any(k => k.StartsWith("feature_encoder.", StringComparison.Ordinal))))
        {
            return new ModelInfo { Family = "raft", Kind = ModelKind.Detector, Confidence = Confidence.High, Method = "keys" };
        }
        // GroundingDINO.
        if (keys.Contains("label_enc.weight") && keys.Any(k => k.StartsWith("feat_map.", StringComparison.Ordinal)))
        {
            return new ModelInfo { Family = "grounding-dino", Kind = ModelKind.Detector, Confidence = Confidence.High, Method = "keys" };
        }
        // RetinaFace.
        if (keys.Any(k => k.StartsWith("BboxHead.", StringComparison.Ordinal)) || keys.Any(k => k.StartsWith("ClassHead.", StringComparison.Ordinal)))
        {
            // A single box-head or class-head key is enough.
            return new ModelInfo { Family = "retinaface", Kind = ModelKind.Detector, Confidence = Confidence.High, Method = "keys" };
        }
        // JoyTag.
        if (keys.Contains("blocks.0.qkv_proj.weight") && keys.Any(k => k.StartsWith("patch_embeddings.", StringComparison.Ordinal)))
        {
            return new ModelInfo { Family = "joytag", Kind = ModelKind.Detector, Confidence = Confidence.High, Method = "keys" };
        }
        // ViT image classifiers (taggers).
        if (keys.Contains("classifier.weight") && keys.Any(k => k.StartsWith("vit.embeddings.", StringComparison.Ordinal)))
        {
            return new ModelInfo { Family = "vit-classifier", Kind = ModelKind.Detector, Confidence = Confidence.High, Method = "keys" };
        }
        // TripoSplat.
        if (keys.Any(k => k.StartsWith("gs.blocks.", StringComparison.Ordinal))
            && keys.Any(k => k.StartsWith("octree.", StringComparison.Ordinal)))
        {
            // This is reported as a VAE; the diffusion probe has a separate "triposplat" rule
            // keyed on camera and repo layers.
            return new ModelInfo { Family = "triposplat", Kind = ModelKind.Vae, Confidence = Confidence.High, Method = "keys" };
        }
        // LTX-2 text embeddings connector.
        if (keys.Any(k => k.StartsWith("text_embedding_projection.", StringComparison.Ordinal)))
        {
            // Only the projection namespace is checked, so a file that has it is a TextEncoder
            // with family "ltx-2".
            return new ModelInfo
            {
                Family = "ltx-2",
                Kind = ModelKind.TextEncoder,
                Confidence = Confidence.High,
                Method = "keys",
            };
        }
        // SegFormer semantic segmentation.
        if (keys.Any(k => k.StartsWith("segformer.encoder.", StringComparison.Ordinal))
            || keys.Any(k => k.StartsWith("decode_head.linear_c.", StringComparison.Ordinal)))
        {
            return new ModelInfo { Family = "segformer", Kind = ModelKind.Detector, Confidence = Confidence.High, Method = "keys" };
        }
        // LTX latent spatial upscaler.
        if (keys.Any(k => k.StartsWith("post_upsample_res_blocks.", StringComparison.Ordinal)))
        {
            // Only upscaler blocks are tested here; LTX diffusion spines are handled by the adaln
            // keys in DetectDiffusionArch.
            return new ModelInfo { Family = "ltx-2", Kind = ModelKind.LatentUpscaler, Confidence = Confidence.High, Method = "keys" };
        }
        // MiniMax-H3 latent upscaler.
        if (keys.Contains("in_blocks.0.emb_layers.1.weight") && keys.Contains("out_blocks.0.emb_layers.1.weight")
            && keys.Contains("conv_in.weight") && keys.Contains("conv_out.weight"))
        {
            // All four keys must be present; the embedding layers at both ends separate this
            // upscaler from plain conv stacks.
            return new ModelInfo { Family = "minimax-h3", Kind = ModelKind.LatentUpscaler, Confidence = Confidence.High, Method = "keys" };
        }

        // SAM2 (neck convolutions or its own mask-decoder namespace).
        if (keys.Any(k => k.StartsWith("image_encoder.neck.convs.", StringComparison.Ordinal))
            || keys.Any(k => k.StartsWith("sam_mask_decoder.", StringComparison.Ordinal)))
        {
            return new ModelInfo { Family = "sam2", Kind = ModelKind.Detector, Confidence = Confidence.High, Method = "keys" };
        }

        // Vision-language captioners; LLaVA carries a `vision_tower.` root.
        if (keys.Any(k => k.StartsWith("language_model.model.layers.", StringComparison.Ordinal)))
        {
            return new ModelInfo
            {
                Family = keys.Any(k => k.StartsWith("vision_tower.", StringComparison.Ordinal)) ? "llava" : "captioner",
                Kind = ModelKind.Llm,
                Confidence = Confidence.Medium,
                Method = "keys",
            };
        }

        // T2I-Adapter.
        if (keys.Contains("body.0.block1.weight") || keys.Contains("body.0.in_conv.weight"))
        {
            // Either of two first-block keys identifies an unwrapped adapter body; the wrapped
            // "adapter.body." form is checked much later.
            return new ModelInfo { Family = "t2i-adapter", Kind = ModelKind.ControlNet, Confidence = Confidence.High, Method = "keys" };
        }

        // Stable Cascade previewer / EfficientNet encoder / VQGAN.
        if (keys.Any(k => k.StartsWith("effnet.", StringComparison.Ordinal)) || keys.Contains("backbone.1.0.block.0.1.num_batches_tracked") || keys.Any(k => k.StartsWith("vquantizer.", StringComparison.Ordinal)))
        {
            return new ModelInfo { Family = "stable-cascade", Kind = ModelKind.Vae, Confidence = Confidence.Medium, Method = "keys" };
        }

        // Previewers declared in metadata.
        if (header.Metadata.TryGetValue("modelspec.architecture", out string? previewerArch)
            && previewerArch.Contains("previewer", StringComparison.OrdinalIgnoreCase))
        {
            // The previewer family is mapped from the declared architecture string and falls back
            // to "stable-cascade"; the method is "metadata" because no key decided it.
            return new ModelInfo { Family = LoraClassifier.MapArchString(previewerArch.ToLowerInvariant()) ?? "stable-cascade", Kind = ModelKind.VaeApprox, Confidence = Confidence.High, Method = "metadata" };
        }

        // Wan 2.1/2.2 VACE modules without the base model.
        if (keys.Contains("vace_patch_embedding.weight") && keys.Any(k => k.StartsWith("vace_blocks.", StringComparison.Ordinal)) && !keys.Contains("head.modulation"))
        {
            string modelType = header.Metadata.GetValueOrDefault("model_type", "");
            // Only a model_type containing "2_2" or "2.2" selects Wan 2.2; missing metadata
            // defaults to "wan21", giving "wan21-vace".
            string version = modelType.Contains("2_2") || modelType.Contains("2.2") ? "wan22" : "wan21";
            return new ModelInfo { Family = version + "-vace", Kind = ModelKind.ModelPatch, Confidence = Confidence.High, Method = "keys" };
        }

        // FlashVSR.
        if (keys.Any(k => k.StartsWith("LQ_proj_in.", StringComparison.Ordinal)))
        {
            return new ModelInfo { Family = "wan21-flashvsr", Kind = ModelKind.ModelPatch, Confidence = Confidence.High, Method = "keys" };
        }

        // MiniMax-H3 video/audio weight pair.
        if (keys.Contains("video_weight") && keys.Contains("audio_weight") && keys.Count <= 8)
        {
            // The key limit keeps large models that happen to contain both weight names out of
            // this rule; with up to eight keys the file is this small patch.
            return new ModelInfo { Family = "minimax-h3", Kind = ModelKind.ModelPatch, Confidence = Confidence.High, Method = "keys" };
        }

        // BiRefNet.
        if (keys.Any(k => k.StartsWith("bb.layers.", StringComparison.Ordinal) && k.Contains(".attn.relative_position_index")) || (keys.Any(k => k.StartsWith("bb.", StringComparison.Ordinal)) && keys.Any(k => k.StartsWith("squeeze_module.", StringComparison.Ordinal))))
        {
            return new ModelInfo { Family = "birefnet", Kind = ModelKind.Detector, Confidence = Confidence.High, Method = "keys" };
        }

        // RMBG (U2Net-style stages).
        if (keys.Any(k => k.StartsWith("stage1.rebnconv", StringComparison.Ordinal)) && keys.Any(k => k.StartsWith("stage1d.", StringComparison.Ordinal)))
        {
            return new ModelInfo { Family = "rmbg", Kind = ModelKind.Detector, Confidence = Confidence.High, Method = "keys" };
        }

        // FILM frame interpolation.
        if (keys.Contains("extract.extract_sublevels.convs.0.0.conv.weight"))
        {
            return new ModelInfo { Family = "film", Kind = ModelKind.Detector, Confidence = Confidence.High, Method = "keys" };
        }

        // MoGe.
        if (keys.Any(k => k.StartsWith("encoder.backbone.", StringComparison.Ordinal)) && keys.Any(k => k.Contains("head")))
        {
            // This requires an encoder backbone and any key containing "head"; it runs late so the
            // more specific backbone rules above win first.
            return new ModelInfo { Family = "moge", Kind = ModelKind.Detector, Confidence = Confidence.Medium, Method = "keys" };
        }

        // ControlNet-LLLite.
        if (keys.Any(k => k.StartsWith("lllite_", StringComparison.Ordinal)))
        {
            // Any "lllite_" key makes the file an SDXL ControlNet; the base family is fixed, not
            // read from the keys.
            return new ModelInfo { Family = "sdxl", Kind = ModelKind.ControlNet, Confidence = Confidence.High, Method = "keys" };
        }

        // Wrapped T2I-Adapter.
        if (keys.Any(k => k.StartsWith("adapter.body.", StringComparison.Ordinal)))
        {
            return new ModelInfo { Family = "t2i-adapter", Kind = ModelKind.ControlNet, Confidence = Confidence.High, Method = "keys" };
        }

        // Small sequential-indexed decoders (tiny autoencoders).
        if (keys.Count < 200 && keys.All(k => char.IsDigit(k[0])))
        {
            return RefineAuxWithPath(new ModelInfo { Family = "tae", Kind = ModelKind.VaeApprox, Confidence = Confidence.Medium, Method = "keys" }, filePath);
        }
        // Upscalers are tried before the diffusion spine loop, so a restoration network is never
        // mistaken for a raw diffusion state dict.
        string? upscaler = DetectUpscaler(keys);
        if (upscaler != null)
        {
            return new ModelInfo { Family = upscaler, Kind = ModelKind.Upscaler, Confidence = Confidence.High, Method = "keys" };
        }

        // Whole-model checkpoints and raw diffusion state dicts.
        foreach (string prefix in UnetPrefixes)
        {
            // Weak prefixed matches on a handful of keys are not a model spine.
            if (prefix.Length > 0 && keys.Count(k => k.StartsWith(prefix, StringComparison.Ordinal)) <= 5)
            {
                continue;
            }
            (string family, Confidence confidence)? detected = DetectDiffusionArch(header, prefix);
            if (detected is { } hit)
            {
                bool vaeBundled = keys.Any(k => k.StartsWith("first_stage_model.") || k.StartsWith("vae."));
                bool textEncoders = keys.Any(k => k.StartsWith("cond_stage_model.") || k.StartsWith("conditioner.") || k.StartsWith("text_encoders."));
                // Helper families keep their own kind. Otherwise a prefixed spine that also
                // carries a VAE or text encoders is a Checkpoint, and everything else, including
                // any unprefixed file, is a DiffusionModel. For example, "model.diffusion_model."
                // keys plus "first_stage_model." keys give Checkpoint.
                ModelKind kind = HelperKinds.TryGetValue(hit.family, out ModelKind helperKind) ? helperKind
                    : prefix.Length > 0 && (vaeBundled || textEncoders) ? ModelKind.Checkpoint : ModelKind.DiffusionModel;
                string family = RefineWithMetadata(hit.family, header.Metadata);
                // The method becomes "metadata" only when RefineWithMetadata actually changed the
                // family; a family confirmed by metadata still reports "keys".
                return new ModelInfo { Family = family, Kind = kind, Confidence = hit.confidence, Method = family == hit.family ? "keys" : "metadata" };
            }
        }

        // The VAE probe runs only after no diffusion spine matched, and it tests unprefixed key
        // names only, so a VAE nested under "first_stage_model." is not found here.
        ModelInfo? vae = DetectVae(header);
        if (vae != null)
        {
            return RefineAuxWithPath(vae, filePath);
        }
        // Text encoders are checked last and, unlike VAEs, are not renamed from the path.
        ModelInfo? textEncoder = DetectTextEncoder(header);
        if (textEncoder != null)
        {
            return textEncoder;
        }
        return ModelInfo.Unknown();
    }

    // Image upscalers and restoration models, by their characteristic key fragments.
    internal static string? DetectUpscaler(IReadOnlyCollection<string> keys)
    {
        // Matches anywhere inside a key and is case-sensitive, so a fragment finds the same layer
        // under any wrapping prefix.
        bool HasFragment(string fragment) => keys.Any(k => k.Contains(fragment, StringComparison.Ordinal));
        // An exact match on the whole key, used where a fragment would also match longer keys.
        bool HasKey(string key) => keys.Contains(key);

        // This test ignores case, so both "RRDB_trunk.0.RDB1.conv1.weight" and
        // "model.1.sub.0.RDB1.conv1.0.weight" match it. The conv1x1 layout of "esrgan-plus" does
        // not, because a dot must follow "conv1".
        if (keys.Any(k => k.Contains(".rdb1.conv1.", StringComparison.OrdinalIgnoreCase)))
        {
            return "esrgan";
        }
        if (HasFragment("RRDB_trunk.0.RDB1.conv1.weight") || HasFragment("model.1.sub.0.RDB1.conv1.0.weight"))
        {
            return "esrgan";
        }
        if (HasFragment("model.1.sub.0.RDB1.conv1x1.weight"))
        {
            return "esrgan-plus";
        }
        if (HasFragment("residual_group.blocks.0.attn.aligned_relative_position_index"))
        {
            return "srformer";
        }
        if (HasFragment("layers.0.residual_group.blocks.0.attn.attn_mask"))
        {
            return "swin2sr";
        }
        if (HasFragment("residual_group.blocks.0.conv_block.cab.3.attention.1.weight"))
        {
            return "hat";
        }
        if (HasFragment("relative_position_index_SA") && HasFragment("residual_group.td"))
        {
            return "atd";
        }
        // The general window-attention fragment is tested after srformer, swin2sr, hat and atd, so
        // a file matching one of those earlier rules keeps that family even if it also has this
        // key.
        if (HasFragment("residual_group.blocks.0.attn.relative_position_bias_table"))
        {
            return "swinir";
        }
        if (HasFragment("layers.0.swin1.norm1.weight") && HasFragment("layers.0.adjust1.weight"))
        {
            return "drct";
        }
        if (HasFragment("attn.channel_interaction.1.weight") && HasFragment("before_RG.1.weight"))
        {
            return "dat";
        }
        if (HasFragment("layers.0.blocks.0.gamma") && HasFragment("attn.attns.0.rpe_biases"))
        {
            return "rgt";
        }
        if (HasFragment("residual_group.hf_blocks.0.attn.temperature"))
        {
            return "craft";
        }
        // This broad fragment comes after the craft test. Its leading dot means "hf_blocks" keys
        // do not match it.
        if (HasFragment(".blocks.0.attn.temperature"))
        {
            return "dat";
        }
        if (HasFragment("block_1.c1_r.eval_conv.weight") || HasFragment("block_1.c1_r.sk.weight"))
        {
            return "span";
        }
        if (HasFragment("residual_layer.0.residual_layer.0.layer.0.fn.0.weight"))
        {
            return "omnisr";
        }
        // "channe_mixer" and "channel_mixer" are different substrings, so each of these two rules
        // matches only keys spelled exactly its way.
        if (HasFragment("feats.1.channe_mixer.0.weight"))
        {
            return "plksr";
        }
        if (HasFragment("feats.1.channel_mixer.0.weight"))
        {
            return "realplksr";
        }
        if (HasFragment("feats.0.safm.mfr.0.weight") || HasFragment("feats.0.layers.0.safm.mfr.0.weight"))
        {
            return "safmn";
        }
        if (HasFragment("gblocks.1.norm.weight") && HasFragment("gblocks.0.weight"))
        {
            return "mosr";
        }
        if (HasFragment("blocks.0.blocks.0.conv.dwconv_hw.weight"))
        {
            return "moesr";
        }
        if (HasFragment("groups.0.blocks.0.inter.cg.1.weight"))
        {
            return "fdat";
        }
        if (HasFragment("body.0.local_block.block.moe_layer.experts.0.conv_1.weight"))
        {
            return "seemore";
        }
        if (HasFragment("unet1.conv2.seblock.conv1.weight"))
        {
            return "realcugan";
        }
        if (HasFragment("initial.cnn.depthwise.weight"))
        {
            return "swift-srgan";
        }
        if (HasFragment("UFONE.0.ITLs.0.attn.temperature") || HasFragment("UFONE.0.ITLs.0.ffn.project_in.weight"))
        {
            return "ditn";
        }
        if (HasFragment("body.0.body.0.body.3.conv_du.0.weight"))
        {
            return "rcan";
        }
        if (HasFragment("mid_block2.block1.proj.weights"))
        {
            return "aurasr";
        }
        if (HasFragment("head_act.weight") && HasFragment("fusion.weight") && HasFragment("tail.weight"))
        {
            return "dis";
        }
        if (HasFragment("qf_pred.0.res.0.weight"))
        {
            return "fbcnn";
        }
        // The head key must match exactly, not as a fragment; the next rule tells the other model
        // apart by its indexed "m_head.0" and "m_tail.0" keys.
        if (HasKey("m_head.weight") && HasFragment("m_down1.0.res.0.weight"))
        {
            return "drunet";
        }
        if (HasKey("m_head.0.weight") && HasKey("m_tail.0.weight"))
        {
            return "scunet";
        }
        if (HasFragment("encoder_level1.0.ffn.fft"))
        {
            return "fftformer";
        }
        if (HasFragment("encoder_level1.0.attn.qkv_dwconv.weight"))
        {
            return "restormer";
        }
        if (HasFragment("encoderlayer_0.blocks.0.norm1.weight"))
        {
            return "uformer";
        }
        if (HasFragment("middle_blks.0.temperature") && HasFragment("middle_blks.0.qkv_dwconv.weight"))
        {
            return "m3snet";
        }
        if (HasFragment("latent.0.ffn.qkv.weight") || HasFragment("encoders.0.0.attgamma"))
        {
            return "kbnet";
        }
        // Either the channel-attention fragment, or an exact "intro.weight" key together with
        // "middle_blks.0.beta", selects this family.
        if (HasFragment("middle_blks.0.sca.1.weight") || (HasKey("intro.weight") && HasFragment("middle_blks.0.beta")))
        {
            return "nafnet";
        }
        if (HasFragment("body.0.estimator.depth_conv.weight"))
        {
            return "retinexformer";
        }
        if (HasFragment("HV_LCA1.gdfn.project_in.weight") || HasKey("trans.density_k"))
        {
            return "hvi-cidnet";
        }
        if (HasFragment("layer1.blocks.0.conv3_19.weight"))
        {
            return "mixdehazenet";
        }
        if (HasFragment("shallow_feat1.1.CA.conv_du.0.weight"))
        {
            return "mprnet";
        }
        if (HasFragment("body.0.body.0.dau_top.gcnet.channel_add_conv.0.weight"))
        {
            return "mirnet2";
        }
        if (HasFragment("stylegan_decoder.style_mlp.1.weight"))
        {
            return "gfpgan";
        }
        if (HasFragment("idx_pred_layer.1.weight") && HasFragment("ft_layers.0.self_attn.in_proj_weight"))
        {
            return "codeformer";
        }
        if (HasFragment("quantize.embedding.weight") && HasFragment("encoder.down.0.block.0.norm1.weight"))
        {
            return "restoreformer";
        }
        if (HasFragment("refine_net.0.0.weight_orig"))
        {
            return "ddcolor";
        }
        if (HasFragment("model.model.1.bn_l.running_mean") || HasFragment("generator.model.1.bn_l.running_mean") || HasFragment("model.model.1.ffc.convl2l.weight"))
        {
            return "lama";
        }
        if (HasFragment("multiscale_encoder.in_conv.weight") && HasFragment("quantize_group.0.embedding.weight"))
        {
            return "femasr";
        }
        if (HasFragment("sub_mean.weight") && HasFragment("body.encoder.layers.0.self_attn.in_proj_weight"))
        {
            return "ipt";
        }
        // A flat sequential body with exact "body.0.weight" and "body.1.weight" keys is "compact";
        // nested "body.0.body." layouts are excluded.
        if (HasKey("body.0.weight") && HasKey("body.1.weight")
            && keys.Any(k => k.StartsWith("body.", StringComparison.Ordinal))
            && !keys.Any(k => k.StartsWith("body.0.body.", StringComparison.Ordinal)))
        {
            return "compact";
        }
        // No fragment matched; Classify moves on to the diffusion spine loop.
        return null;
    }

    /// <summary>
    /// One key with any of these suffixes or infixes is enough to mark a LoRA in Classify. The list
    /// covers up/down and A/B pairs, LoHa and LoKr factors, OFT blocks and full-weight difference
    /// tensors.
    /// </summary>
    static bool HasLoraAdapterSuffix(string k) => k.EndsWith(".lora_up.weight")
        || k.EndsWith(".lora_down.weight") || k.EndsWith(".lora_A.weight") || k.EndsWith(".lora_B.weight")
        || k.EndsWith(".lora.up.weight") || k.EndsWith(".lora.down.weight")
        || k.EndsWith(".lora_linear_layer.up.weight") || k.EndsWith(".lora_linear_layer.down.weight")
        || k.EndsWith(".lora_A") || k.EndsWith(".lora_B") || k.EndsWith(".lora_A.default.weight")
        || k.EndsWith(".lora_B.default.weight") || k.Contains(".hada_w1_") || k.Contains(".lokr_w1")
        || k.EndsWith(".oft_blocks") || k.EndsWith(".diff") || k.EndsWith(".diff_b") || k.EndsWith(".set_weight");

    // Diffusion-model architectures under the key prefix p.
    static (string family, Confidence confidence)? DetectDiffusionArch(SafetensorsHeader header, string p)
    {
        // Every probe below prefixes its key with p, so each check asks whether the spine under
        // that prefix has the given tensor.
        bool Has(string key) => header.Tensors.ContainsKey(p + key);
        // Returns null when the tensor is absent, so callers compare shapes with ?[] and a missing
        // tensor never equals a width.
        long[]? ShapeOf(string key) => header.Tensors.TryGetValue(p + key, out TensorInfo? t) ? t.Shape : null;

        // Probes run in order and the first hit returns, so families sharing a key scheme rely on
        // the more specific test coming first.
        if (Has("joint_blocks.0.context_block.attn.qkv.weight"))
        {
            return ("sd3", Confidence.High);
        }
        if (Has("clf.1.weight"))
        {
            return ("stable-cascade", Confidence.High);
        }
        if (Has("double_layers.0.attn.w1q.weight"))
        {
            return ("auraflow", Confidence.High);
        }
        if (Has("mlp_t5.0.weight"))
        {
            return ("hunyuan-dit", Confidence.High);
        }

        // HunyuanVideo / HunyuanImage token refiner.
        if (Has("txt_in.individual_token_refiner.blocks.0.norm1.weight"))
        {
            // The image input projection's rank and channel count separate the Hunyuan variants
            // that share the token refiner.
            long[]? imgIn = ShapeOf("img_in.proj.weight");
            bool hasVector = Has("vector_in.in_layer.weight");
            if (imgIn is { Length: 4 } && !hasVector)
            {
                // A rank-4 image projection without a vector input marks the image model; the
                // rank-3 pickle placeholder never passes this test.
                return ("hunyuan-image", Confidence.High);
            }
            // A vision projection width of 1152 selects the 1.5 video model before the
            // channel-count test.
            if (ShapeOf("vision_in.proj.0.weight")?[0] == 1152)
            {
                return ("hunyuan-video-1.5", Confidence.High);
            }
            // The pattern "32 or 33" applies to imgIn[1], so an image projection with 32 or 33
            // input channels marks the image-to-video model.
            if (imgIn is { Length: > 1 } && imgIn[1] is 32 or 33)
            {
                return ("hunyuan-video-i2v", Confidence.High);
            }
            return ("hunyuan-video", Confidence.High);
        }

        // FLUX-style double/single stream transformers.
        if ((Has("double_blocks.0.img_attn.norm.key_norm.weight") || Has("double_blocks.0.img_attn.norm.key_norm.scale"))
            && (Has("img_in.weight") || Has("distilled_guidance_layer.norms.0.weight") || Has("distilled_guidance_layer.norms.0.scale")))
        {
            // A distilled guidance layer, in either its indexed or flat form, marks the Chroma
            // family before any FLUX label is considered.
            if (Has("distilled_guidance_layer.0.norms.0.weight") || Has("distilled_guidance_layer.0.norms.0.scale")
                || Has("distilled_guidance_layer.norms.0.weight") || Has("distilled_guidance_layer.norms.0.scale"))
            {
                return (Has("nerf_blocks.0.norm.weight") || Has("nerf_blocks.0.norm.scale") ? "chroma-radiance" : "chroma", Confidence.High);
            }
            if (Has("double_stream_modulation_img.lin.weight"))
            {
                (int doubles, int singles) = CountIndexed(header, p, "double_blocks.", "single_blocks.");
                // For example, 5 double and 20 single blocks give "klein-4b", 8 and 24 give
                // "klein-9b", and 19 and 38 fall through to "flux2".
                if (doubles >= 4 && doubles <= 6 && singles >= 18 && singles <= 22)
                {
                    return ("klein-4b", Confidence.High);
                }
                if (doubles >= 7 && doubles <= 9 && singles >= 22 && singles <= 26)
                {
                    return ("klein-9b", Confidence.High);
                }
                return ("flux2", Confidence.High);
            }
            if (Has("double_blocks.0.img_mlp.gate_proj.weight") && Has("txt_norm.weight"))
            {
                return ("ovis-image", Confidence.High);
            }
            long[]? txtIn = ShapeOf("txt_in.weight");
            // ElementAtOrDefault returns 0 for a rank-1 shape, so only a second dimension of
            // exactly 3584 with no vector input selects this family.
            if (txtIn?.ElementAtOrDefault(1) == 3584 && !Has("vector_in.in_layer.weight"))
            {
                return ("longcat-image", Confidence.High);
            }
            // A guidance embedding separates guidance-distilled FLUX from the schnell variant;
            // with no other marker matched, the spine counts as FLUX.
            return (Has("guidance_in.in_layer.weight") ? "flux" : "flux-schnell", Confidence.High);
        }

        if (Has("t5_yproj.weight"))
        {
            return ("mochi", Confidence.High);
        }
        if (Has("cond_layer_logits") && Has("latent_conditioners.0.weight"))
        {
            return ("minimax-music3", Confidence.High);
        }
        if (Has("transformer.rotary_pos_emb.inv_freq"))
        {
            return (Has("transformer.global_cond_embedder.0.weight") ? "stable-audio-3" : "stable-audio", Confidence.High);
        }
        if (Has("genre_embedder.weight"))
        {
            return ("ace-step", Confidence.High);
        }
        if (Has("encoder.lyric_encoder.layers.0.input_layernorm.weight"))
        {
            return ("ace-step-1.5", Confidence.High);
        }
        if (Has("blocks.block0.blocks.0.block.attn.to_q.0.weight"))
        {
            return ("cosmos", Confidence.High);
        }
        if (Has("blocks.0.mlp.layer1.weight"))
        {
            // Both families share the first MLP key; an LLM adapter cross-attention layer marks
            // "anima".
            return (Has("llm_adapter.blocks.0.cross_attn.q_proj.weight") ? "anima" : "cosmos-predict2", Confidence.High);
        }
        // The block 35 keys and the block 31 key each mark "seedvr2", so either depth matches.
        if (Has("blocks.35.mlp.vid.proj_out.weight") || Has("blocks.35.mlp.all.proj_in_gate.weight") || Has("blocks.31.mlp.all.proj_in_gate.weight"))
        {
            return ("seedvr2", Confidence.High);
        }
        if (Has("double_stream_layers.0.img_instruct_attn.processor.img_to_q.weight"))
        {
            return ("boogu", Confidence.High);
        }
        if (Has("time_caption_embed.timestep_embedder.linear_1.bias"))
        {
            return ("omnigen2", Confidence.High);
        }
        if (Has("embed_image_indicator.weight"))
        {
            return ("ideogram4", Confidence.High);
        }
        if (Has("visual_transformer_blocks.0.cross_attention.key_norm.weight"))
        {
            return ("kandinsky5", Confidence.High);
        }
        if (Has("layers.0.mlp.linear_fc2.weight"))
        {
            return ("ernie-image", Confidence.High);
        }
        if (Has("double_blocks.0.attn.img_attn_qkv.weight") && Has("condition_embedder.time_embedder.linear_1.weight"))
        {
            return ("joyimage", Confidence.High);
        }
        if (Has("img2shape.t_embedder.mlp.0.weight") || Has("shape2txt.t_embedder.mlp.0.weight"))
        {
            return ("trellis2", Confidence.High);
        }
        if (Has("cam_out_layer.weight") && Has("repo_layers.0.final_map.weight"))
        {
            return ("triposplat", Confidence.High);
        }
        if (Has("latent_in.weight"))
        {
            return ("hunyuan3d", Confidence.High);
        }
        if (Has("t_embedder.mlp.2.weight") && Has("blocks.0.attn1.k_norm.weight"))
        {
            return ("hunyuan3d-2.1", Confidence.High);
        }
        if (Has("lq_proj.latent_proj.0.weight"))
        {
            return ("pid", Confidence.High);
        }
        if (Has("core.pixel_embedder.proj.weight"))
        {
            return ("pixeldit", Confidence.High);
        }
        // Unlike the other probes this test ignores p and scans every key, so it fires for
        // whichever prefix first passes the five-key filter.
        if (header.Tensors.Keys.Any(k => k.StartsWith("detector.", StringComparison.Ordinal))
            && header.Tensors.Keys.Any(k => k.StartsWith("tracker.", StringComparison.Ordinal)))
        {
            return ("sam3", Confidence.High);
        }
        if (Has("encoder.pan_blocks.1.cv4.conv.weight"))
        {
            return ("rt-detr", Confidence.High);
        }
        if (Has("backbone.embeddings.patch_embeddings.projection.weight"))
        {
            // A camera token or sky head marks version 3; both results are then given the Detector
            // kind through HelperKinds.
            return (Has("backbone.embeddings.camera_token") || Has("head.scratch.sky_output_conv2.weight") ? "depth-anything-3" : "depth-anything-v2", Confidence.High);
        }
        if (Has("video_patch_proj.weight") && Has("audio_patch_proj.weight"))
        {
            return ("minimax-h3", Confidence.High);
        }
        if (Has("adaln_single.emb.timestep_embedder.linear_1.bias") || Has("audio_adaln_single.linear.weight"))
        {
            // An audio adaln layer marks "ltx-2"; otherwise a patch-embedding bias marks "pixart",
            // and the rest are "ltx-video".
            return (Has("audio_adaln_single.linear.weight") ? "ltx-2" : Has("pos_embed.proj.bias") ? "pixart" : "ltx-video", Confidence.High);
        }
        if (Has("t_block.1.weight"))
        {
            return ("pixart", Confidence.High);
        }
        if (Has("cap_embedder.1.weight") && Has("noise_refiner.0.attention.k_norm.weight"))
        {
            // Lumina-style spines share these two keys, and the extra pooled projection or pixel
            // decoder is checked before the caption width.
            if (Has("clip_text_pooled_proj.0.weight"))
            {
                return ("newbie-image", Confidence.High);
            }
            if (Has("dec_net.cond_embed.weight"))
            {
                return ("zimage-pixel", Confidence.High);
            }
            // A caption embedder width of 3840 gives "zimage"; any other width, or a missing
            // shape, gives "lumina2".
            return (ShapeOf("cap_embedder.1.weight")?[0] == 3840 ? "zimage" : "lumina2", Confidence.High);
        }
        if (Has("blocks.0.norm1.linear.weight"))
        {
            return ("cogvideox", Confidence.Medium);
        }

        // Wan 2.1/2.2 and their task variants.
        if (Has("head.modulation"))
        {
            long[]? head = ShapeOf("head.head.weight");
            // Integer division maps the output head width to a version: a first dimension of 192
            // gives 48 and "wan22", while 64 gives 16 and "wan21"; a missing head also gives
            // "wan21".
            string version = head != null && head[0] / 4 == 48 ? "wan22" : "wan21";
            // Variant markers are tested in order and the first present wins. Image-embedding
            // files are "fun-control" when the patch embedding takes 48 input channels and "i2v"
            // otherwise; only when no marker exists is a declared model type used.
            string? variant =
                Has("vace_patch_embedding.weight") ? "vace"
                : Has("control_adapter.conv.weight") ? "camera"
                : Has("casual_audio_encoder.encoder.final_linear.weight") ? "s2v"
                : Has("audio_proj.audio_proj_glob_1.layer.bias") ? "humo"
                : Has("face_adapter.fuser_blocks.0.k_norm.weight") ? "animate"
                : Has("patch_embedding_mask.weight") ? "scail2"
                : Has("patch_embedding_pose.weight") ? "scail"
                : Has("patch_embedding_global.weight") ? "wandancer"
                : Has("img_emb.proj.0.bias") ? (ShapeOf("patch_embedding.weight")?[1] == 48 ? "fun-control" : "i2v")
                : DeclaredModelType(header.Metadata) is { Length: > 0 } declared ? declared
                : null;
            // For example, a Wan 2.2 head with image embeddings and 16 patch channels gives
            // "wan22-i2v", and no variant gives just "wan22".
            return (variant == null ? version : version + "-" + variant, Confidence.High);
        }

        if (Has("t_embedder1.mlp.0.weight") && Has("x_embedder.proj1.weight"))
        {
            return ("hidream-o1", Confidence.High);
        }
        if (Has("caption_projection.0.linear.weight"))
        {
            return ("hidream", Confidence.High);
        }
        if (Has("transformer_blocks.0.attn.norm_added_q.weight") && Has("transformer_blocks.0.img_mlp.w1.weight"))
        {
            return ("lens", Confidence.High);
        }
        if (Has("txt_norm.weight"))
        {
            long[]? txtNorm = ShapeOf("txt_norm.weight");
            long[]? projOut = ShapeOf("proj_out.weight");
            // Both widths must match to pick "mage-flow"; the result keeps Medium confidence
            // because only two widths decide it.
            if (txtNorm != null && txtNorm[0] == 2560 && projOut != null && projOut[0] == 128)
            {
                return ("mage-flow", Confidence.Medium);
            }
            if (Has("time_text_embed.addition_t_embedding.weight"))
            {
                return ("qwen-image-layered", Confidence.High);
            }
            return ("qwen-image", Confidence.High);
        }
        if (Has("txtfusion.projector.weight"))
        {
            return ("krea2", Confidence.High);
        }
        if (Has("input_blocks.0.0.weight"))
        {
            // The classic UNet probe's answer is final for this prefix; if it returns null the
            // loop in Classify moves to the next prefix.
            return DetectClassicUnet(header, p);
        }

        // Unprefixed diffusers-layout files.
        if (p.Length == 0)
        {
            if (header.Tensors.ContainsKey("x_embedder.weight") && header.Tensors.Keys.Any(k => k.StartsWith("transformer_blocks.")))
            {
                return ("flux", Confidence.Medium);
            }
            if (header.Tensors.ContainsKey("transformer_blocks.0.attn.add_q_proj.weight") && header.Tensors.ContainsKey("pos_embed.proj.weight"))
            {
                return ("sd3", Confidence.Medium);
            }
            if (header.Tensors.ContainsKey("conv_in.weight"))
            {
                // A null result here leaves the whole probe null, and Classify then tries its VAE
                // and text-encoder fallbacks.
                return DetectDiffusersUnet(header);
            }
        }
        return null;
    }

    // The model type a Wan file declares in metadata (directly or in its JSON config), unless
    // it only repeats the base family.
    static string? DeclaredModelType(IReadOnlyDictionary<string, string> metadata)
    {
        // A top-level model_type takes precedence; the JSON config is parsed only when that key is
        // missing.
        string? modelType = metadata.GetValueOrDefault("model_type");
        if (modelType == null && metadata.TryGetValue("config", out string? config))
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(config);
                // Only transformer.model_type inside the config is read; other config shapes leave
                // modelType null.
                if (doc.RootElement.TryGetProperty("transformer", out JsonElement transformer)
                    && transformer.TryGetProperty("model_type", out JsonElement declared))
                {
                    // Malformed JSON is caught below and treated the same as having no declared
                    // type.
                    modelType = declared.GetString();
                }
            }
            catch (JsonException)
            {
            }
        }
        if (string.IsNullOrWhiteSpace(modelType))
        {
            return null;
        }
        // The type is lowercased, underscores become hyphens, and the result is sanitized;
        // anything starting with "wan" is dropped. So "Wan_I2V" yields null, while a non-Wan name
        // survives as a variant suffix.
        string family = SanitizeFamily(modelType.ToLowerInvariant().Replace('_', '-'));
        return family.StartsWith("wan", StringComparison.Ordinal) ? null : family;
    }

    // Number of distinct block indices under each of two prefixes.
    static (int countA, int countB) CountIndexed(SafetensorsHeader header, string p, string prefixA, string prefixB)
    {
        var indicesA = new HashSet<int>();
        var indicesB = new HashSet<int>();
        foreach (string key in header.Tensors.Keys)
        {
            if (!key.StartsWith(p, StringComparison.Ordinal))
            {
                continue;
            }
            // The caller's prefix is removed first, so block indices are parsed from the same
            // relative names the probes use.
            string rest = key[p.Length..];
            foreach ((string prefix, HashSet<int> indices) in new[] { (prefixA, indicesA), (prefixB, indicesB) })
            {
                if (!rest.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }
                // The index runs from the end of the prefix to the next dot, so
                // "double_blocks.12.img_attn.qkv.weight" gives 12. A key with no dot after the
                // index, or a non-numeric index, is skipped.
                int dot = rest.IndexOf('.', prefix.Length);
                if (dot > prefix.Length && int.TryParse(rest.AsSpan(prefix.Length, dot - prefix.Length), out int index))
                {
                    // A HashSet keeps each block index once, so the counts equal the number of
                    // blocks and not the number of tensors.
                    indices.Add(index);
                }
            }
        }
        return (indicesA.Count, indicesB.Count);
    }

    // LDM-layout UNets, told apart by their cross-attention context width.
    static (string family, Confidence confidence)? DetectClassicUnet(SafetensorsHeader header, string p)
    {
        long? contextDim = null;
        // The first input convolution's output channels give the model width; a missing tensor
        // leaves it 0, so the refiner arm cannot match.
        long modelChannels = header.Tensors.TryGetValue(p + "input_blocks.0.0.weight", out TensorInfo? first) ? first.Shape[0] : 0;
        bool temporal = false;
        foreach ((string key, TensorInfo info) in header.Tensors)
        {
            if (!key.StartsWith(p, StringComparison.Ordinal))
            {
                continue;
            }
            // The context width is taken from the first rank-2 cross-attention key met while
            // enumerating, and later matches are ignored.
            if (contextDim == null && key.EndsWith("transformer_blocks.0.attn2.to_k.weight") && info.Shape.Length == 2)
            {
                contextDim = info.Shape[1];
            }
            // Any temporal attention key anywhere under the prefix marks a video UNet; this only
            // matters for the 1024 context width.
            if (key.Contains("time_stack.0.attn1.to_q.weight") || key.Contains("time_mix_blocks.0.attn1.to_q.weight"))
            {
                temporal = true;
            }
        }
        // Context width decides the family: 768 gives "sd15", 1024 gives "svd" or "sd2" depending
        // on the temporal flag, 1280 counts only with 384 model channels, and 2048 gives "sdxl".
        // Any other width, or none, gives null.
        return contextDim switch
        {
            768 => ("sd15", Confidence.High),
            1024 => temporal ? ("svd", Confidence.High) : ("sd2", Confidence.High),
            1280 when modelChannels == 384 => ("sdxl-refiner", Confidence.High),
            2048 => ("sdxl", Confidence.High),
            _ => null,
        };
    }

    // Diffusers-layout UNets, told apart by their cross-attention context width.
    static (string family, Confidence confidence)? DetectDiffusersUnet(SafetensorsHeader header)
    {
        // The width is the second dimension of the first matching down-block cross-attention key;
        // no match leaves FirstOrDefault returning null for the nullable long.
        long? contextDim = header.Tensors
            .Where(kv => kv.Key.StartsWith("down_blocks.") && kv.Key.EndsWith("transformer_blocks.0.attn2.to_k.weight"))
            .Select(kv => (long?)kv.Value.Shape[1])
            .FirstOrDefault();
        // Without a channel check, a 1280 context is only Medium confidence here, while the LDM
        // probe requires 384 channels for the same label.
        return contextDim switch
        {
            768 => ("sd15", Confidence.High),
            1024 => ("sd2", Confidence.High),
            1280 => ("sdxl-refiner", Confidence.Medium),
            2048 => ("sdxl", Confidence.High),
            _ => null,
        };
    }

    /// <summary>
    /// Tests unprefixed VAE keys in a fixed else-if order and returns the first family found,
    /// always as a High-confidence Vae.
    /// </summary>
    static ModelInfo? DetectVae(SafetensorsHeader header)
    {
        bool Has(string key) => header.Tensors.ContainsKey(key);
        long[]? ShapeOf(string key) => header.Tensors.TryGetValue(key, out TensorInfo? t) ? t.Shape : null;

        string? family = null;
        if (Has("decoder.up_blocks.2.upsamplers.0.upscale_conv.weight"))
        {
            family = "seedvr2";
        }
        else if (Has("decoder.conv_in_x_t.weight"))
        {
            family = "ltx-video";
        }
        else if (Has("vocoder.backbone.channel_layers.0.0.bias"))
        {
            family = "audio";
        }
        else if (Has("decoder.layers.3.transformers.0.pre_norm.alpha"))
        {
            family = "audio";
        }
        else if (Has("vocoder.resblocks.0.convs1.0.weight") || Has("vocoder.vocoder.resblocks.0.convs1.0.weight"))
        {
            family = "audio";
        }
        else if (Has("pre_block.attn.zero_k_bias"))
        {
            family = "audio";
        }
        else if (Has("decoder.transformer_blocks.0.scale1") && Has("encoder.down.5.block.0.conv1.weight"))
        {
            family = "minimax-h3";
        }
        else if (Has("geo_decoder.cross_attn_decoder.ln_1.bias"))
        {
            family = "hunyuan3d";
        }
        else if (Has("decoder.unpatcher3d.wavelets"))
        {
            family = "cosmos";
        }
        else if (Has("decoder.mid.block_1.mix_factor"))
        {
            family = "svd";
        }
        else if (Has("blocks.2.blocks.3.stack.5.weight") || Has("decoder.blocks.2.blocks.3.stack.5.weight") || Has("layers.4.layers.1.attn_block.attn.qkv.weight"))
        {
            family = "mochi";
        }
        else if (Has("decoder.middle.0.residual.0.gamma"))
        {
            // An extra residual layer in the first upsampler marks the Wan 2.2 VAE; without it the
            // file is "wan21".
            family = Has("decoder.upsamples.0.upsamples.0.residual.2.weight") ? "wan22" : "wan21";
        }
        else if (Has("decoder.up_blocks.0.res_blocks.0.conv1.conv.weight"))
        {
            family = "ltx-video";
        }
        else if (Has("decoder.layers.1.layers.0.beta"))
        {
            family = "audio";
        }
        else if (Has("decoder.conv_in.weight"))
        {
            // The latent channel count names the VAE family.
            long[]? convIn = ShapeOf("decoder.conv_in.weight");
            // The decoder input's second dimension is the latent channel count. For example, 16
            // gives "kl-16ch"; 32 gives "hunyuan-video" only for a rank-5 kernel and otherwise
            // "vae-other". With 4 channels, a shallow encoder with no third downsample and no
            // fourth decoder upsample is "sd-x4-upscaler".
            family = convIn?[1] switch
            {
                4 => Has("encoder.down.1.downsample.conv.weight") && !Has("encoder.down.2.downsample.conv.weight") && !Has("decoder.up.3.upsample.conv.weight")
                    ? "sd-x4-upscaler" : "sd",
                16 => "kl-16ch",
                32 when convIn!.Length == 5 => "hunyuan-video",
                64 => "hunyuan-video",
                _ => "vae-other",
            };
        }
        else if (Has("decoder.up_blocks.0.resnets.0.norm1.weight"))
        {
            family = "sd";
        }
        else if (Has("decoder.conv_in.conv.weight"))
        {
            // The norm-layer wrapper in the mid block separates the CogVideoX VAE from other 3D
            // VAEs with wrapped input convolutions.
            family = Has("decoder.mid_block.resnets.0.norm1.norm_layer.weight") ? "cogvideox" : "vae-3d";
        }
        if (family == null)
        {
            return null;
        }
        // A matched VAE is reported at High; the caller may still rename generic families through
        // RefineAuxWithPath.
        return new ModelInfo { Family = family, Kind = ModelKind.Vae, Confidence = Confidence.High, Method = "keys" };
    }

    // Refine an auxiliary component's family from its file name, or, for generic families,
    // from the nearest folder whose name maps to a family.
    static ModelInfo RefineAuxWithPath(ModelInfo info, string? filePath)
    {
        // With no path there is nothing to refine, so the key result is returned unchanged.
        if (filePath == null)
        {
            return info;
        }
        string? fromName = LoraClassifier.MapArchString(Path.GetFileNameWithoutExtension(filePath).ToLowerInvariant());
        // A file-name family that differs from the key family replaces it at Medium/"filename";
        // one that equals it leaves the result untouched, including its confidence.
        if (fromName != null && fromName != info.Family)
        {
            return info with { Family = fromName, Method = "filename", Confidence = Confidence.Medium };
        }
        // Folders are consulted only when the file name maps to nothing and the key family is in
        // GenericAuxFamilies.
        if (fromName == null && GenericAuxFamilies.Contains(info.Family))
        {
            // The walk goes from the nearest folder upward and stops when GetDirectoryName returns
            // null or empty at the root.
            for (string? dir = Path.GetDirectoryName(filePath); !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
            {
                string folder = Path.GetFileName(dir).ToLowerInvariant();
                // Common container folder names are skipped, so for "a/b/vae/x.safetensors" the
                // folders "b" and then "a" are tested.
                if (folder is "vae" or "models" or "diffusers" or "checkpoints")
                {
                    continue;
                }
                string? fromFolder = LoraClassifier.MapArchString(folder);
                if (fromFolder != null)
                {
                    // The first folder that maps wins, but only at Low confidence with method
                    // "path", because a folder is a weaker signal than a file name.
                    return info with { Family = fromFolder, Method = "path", Confidence = Confidence.Low };
                }
            }
        }
        return info;
    }

    /// <summary>
    /// Tries a series of layouts in order; an arm that yields null leaves the later width-based T5
    /// and BERT fallbacks free to run.
    /// </summary>
    static ModelInfo? DetectTextEncoder(SafetensorsHeader header)
    {
        bool Has(string key) => header.Tensors.ContainsKey(key);
        long[]? ShapeOf(string key) => header.Tensors.TryGetValue(key, out TensorInfo? t) ? t.Shape : null;

        IEnumerable<string> keys = header.Tensors.Keys;
        string? family = null;
        // Contains finds CLIP layers under any wrapping prefix. The deepest index is tested first,
        // so a file with layer 30 is "clip-g" although it also has layers 22 and 0.
        if (keys.Any(k => k.Contains("text_model.encoder.layers.30.mlp.fc1.weight")))
        {
            family = "clip-g";
        }
        else if (keys.Any(k => k.Contains("text_model.encoder.layers.22.mlp.fc1.weight")))
        {
            family = "clip-h";
        }
        else if (keys.Any(k => k.Contains("text_model.encoder.layers.0.mlp.fc1.weight")))
        {
            family = "clip-l";
        }
        else if (Has("model.encoder.layers.0.mixer.Wqkv.weight"))
        {
            family = "jina-clip-v2";
        }
        else if (ShapeOf("encoder.block.0.layer.0.SelfAttention.k.weight")?[0] == 384)
        {
            // A first-block key projection of 384 rows marks the glyph encoder; this test runs
            // before the deeper T5 layer tests.
            family = "byt5-glyph";
        }
        else if (Has("encoder.block.23.layer.1.DenseReluDense.wi_1.weight"))
        {
            // An unlisted width leaves the family null here, and the layer-norm width probe below
            // then gets a chance.
            family = (ShapeOf("encoder.block.23.layer.1.DenseReluDense.wi_1.weight")?[0]) switch
            {
                5120 => "t5-xl",
                10240 => "t5-xxl",
                _ => null,
            };
        }
        else if (Has("encoder.block.23.layer.1.DenseReluDense.wi.weight"))
        {
            family = "t5-xxl-old";
        }
        else if (Has("model.layers.0.self_attn.k_proj.bias"))
        {
            // Only biases of 256 or 512 are named; any other width gives null and falls to the
            // fallbacks.
            family = (ShapeOf("model.layers.0.self_attn.k_proj.bias")?[0]) switch
            {
                256 => "qwen25-3b",
                512 => "qwen25",
                _ => null,
            };
        }
        else if (Has("model.encoder.layers.0.pre_self_attn_layernorm.weight"))
        {
            family = "t5gemma";
        }
        else if (Has("model.visual.deepstack_merger_list.0.norm.weight") || Has("visual.deepstack_merger_list.0.norm.weight"))
        {
            // Layer 49 marks the largest model; otherwise a merger output width of 2560 gives
            // "qwen3vl-4b", and the rest are "qwen3vl-8b".
            family = Has("model.layers.49.self_attn.q_proj.weight") ? "qwen3vl-32b"
                : ShapeOf("model.visual.merger.linear_fc2.weight")?[0] == 2560 ? "qwen3vl-4b"
                : "qwen3vl-8b";
        }
        else if (Has("model.language_model.layers.0.linear_attn.A_log"))
        {
            // The first input layernorm width picks the size; for example, 4096 gives "qwen35-9b",
            // and unlisted widths keep the bare "qwen35".
            family = (ShapeOf("model.language_model.layers.0.input_layernorm.weight")?[0]) switch
            {
                1024 => "qwen35-0.8b",
                2560 => "qwen35-4b",
                4096 => "qwen35-9b",
                5120 => "qwen35-27b",
                _ => "qwen35",
            };
        }
        else if (Has("layers.0.self_attn.sinks") && Has("layers.0.mlp.experts.gate_up_proj.weight"))
        {
            family = "gpt-oss-20b";
        }
        else if (Has("model.layers.0.post_feedforward_layernorm.weight"))
        {
            // The deepest q_norm layer present picks the size. Layer 47 is split by whether layer
            // 5 has its own v_proj, and a layer-0 q_norm alone splits on a vision patch embedding.
            family = Has("model.layers.59.self_attn.q_norm.weight") ? "gemma4-31b"
                : Has("model.layers.47.self_attn.q_norm.weight") ? (Has("model.layers.5.self_attn.v_proj.weight") ? "gemma3-12b" : "gemma4-12b")
                : Has("model.layers.41.self_attn.q_norm.weight") ? "gemma4-e4b"
                : Has("model.layers.34.self_attn.q_norm.weight") ? "gemma4-e2b"
                : Has("model.layers.0.self_attn.q_norm.weight") ? (Has("vision_model.embeddings.patch_embedding.weight") ? "gemma3-4b-vision" : "gemma3-4b")
                : "gemma";
        }
        else if (Has("model.layers.0.post_attention_layernorm.weight"))
        {
            // Gemma files also carry post-attention norms but were claimed by the branch above, so
            // only other decoder models reach this width switch.
            long? hidden = ShapeOf("model.layers.0.post_attention_layernorm.weight")?[0];
            bool qNorm = Has("model.layers.0.self_attn.q_norm.weight");
            // Width and the q_norm flag together pick the model. For example, 2560 with q_norm is
            // "qwen3-4b", 3072 without it is "ministral3-3b", and 5120 splits on layer 39;
            // anything else is "llama".
            family = hidden switch
            {
                1024 when qNorm => "qwen3-0.6b",
                2048 when qNorm => "qwen3-2b",
                2560 when qNorm => "qwen3-4b",
                3072 when !qNorm => "ministral3-3b",
                4096 when qNorm => "qwen3-8b",
                5120 => Has("model.layers.39.post_attention_layernorm.weight") ? "mistral3-24b" : "mistral3-24b-pruned",
                _ => "llama",
            };
        }

        // T5 encoders by model width.
        if (family == null)
        {
            // The first block's layer-norm width is read, either unprefixed or under a nested
            // "encoder." wrapper; for example, 768 gives "t5-base".
            long? width = (ShapeOf("encoder.block.0.layer.0.layer_norm.weight") ?? ShapeOf("encoder.encoder.block.0.layer.0.layer_norm.weight"))?[0];
            family = width switch
            {
                512 => "t5-small",
                768 => "t5-base",
                1024 => "t5-large",
                2048 => "t5-xl",
                4096 => "t5-xxl",
                _ => null,
            };
        }

        // BERT encoders.
        if (family == null)
        {
            // The first key ending in the token-type embedding is used, and the encoder layer 0
            // attention must also exist for a BERT match.
            TensorInfo? tokenTypes = header.Tensors.FirstOrDefault(t => t.Key.EndsWith("embeddings.token_type_embeddings.weight", StringComparison.Ordinal)).Value;
            if (tokenTypes != null && keys.Any(k => k.Contains("encoder.layer.0.attention.", StringComparison.Ordinal)))
            {
                // A second dimension of 1024 gives "bert-large"; any other width, including a
                // rank-1 shape read as 0, gives "bert".
                family = tokenTypes.Shape.ElementAtOrDefault(1) == 1024 ? "bert-large" : "bert";
            }
        }

        if (family == null)
        {
            return null;
        }
        return new ModelInfo { Family = family, Kind = ModelKind.TextEncoder, Confidence = Confidence.High, Method = "keys" };
    }

    // modelspec.architecture separates families that share a key scheme.
    static string RefineWithMetadata(string family, IReadOnlyDictionary<string, string> metadata)
    {
        // Without modelspec.architecture the key-derived family is kept as it is.
        if (!metadata.TryGetValue("modelspec.architecture", out string? spec))
        {
            return family;
        }
        string lower = spec.ToLowerInvariant();
        // "krea" renames FLUX to "flux-krea" unless the string names krea-2 or krea2, which are
        // left as "flux".
        if (family == "flux" && lower.Contains("krea") && !lower.Contains("krea-2") && !lower.Contains("krea2"))
        {
            return "flux-krea";
        }
        if (family == "flux2" && lower.Contains("klein"))
        {
            // A declared "klein" selects "klein-4b" when the lowercased spec contains "4b" and
            // "klein-9b" otherwise, overriding the block-count guess.
            return lower.Contains("4b") ? "klein-4b" : "klein-9b";
        }
        return family;
    }

    /// <summary>
    /// The order matters: "model.diffusion_model." and "model.model." come before "model.", since
    /// their keys also start with "model.". The empty prefix comes last so unprefixed probes run
    /// only after every wrapped layout failed.
    /// </summary>
    static readonly string[] UnetPrefixes = { "model.diffusion_model.", "model.model.", "net.", "model.", "" };

    // File-name prefixes of ControlNet annotator (preprocessor) models.
    static readonly string[] Annotators =
    {
        "body_pose_model", "hand_pose_model", "facenet", "controlnethed", "controlnetlama", "lama", "big-lama",
        "table5_pidinet", "mlsd_large", "sk_model", "netg", "erika", "latest_net_g", "network-bsds500", "scannet",
        "res101", "zoed_m12", "dpt_hybrid-midas", "dpt_beit", "upernet_global_small", "150_16_swin_l_oneformer",
        "250_16_swin_l_oneformer", "parsing_parsenet", "parsing_bisenet", "mam", "isnetis", "7x_zoedepth",
        "dw-ll_ucoco", "rtm-", "yolox_l", "yolov5l-face", "yolov5n-face",
    };

    // Families found by the diffusion probe that are helper models, not diffusion models.
    static readonly Dictionary<string, ModelKind> HelperKinds = new()
    {
        ["sam3"] = ModelKind.Detector,
        ["rt-detr"] = ModelKind.Detector,
        ["depth-anything-3"] = ModelKind.Detector,
        ["depth-anything-v2"] = ModelKind.Detector,
    };

    // Families too generic to name a model on their own; a folder name may refine them.
    static readonly string[] GenericAuxFamilies = { "kl-16ch", "sd", "vae-other", "vae-3d", "tae", "ipadapter", "audio" };
}
