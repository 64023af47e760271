/*
 * Checks the model-format readers against small files the Sandbox writes: the GGUF header parser,
 * the classifier that names a GGUF's family and kind, and the sampled quick hash. Each test builds
 * its files in a fresh Sandbox, whose temp folder is deleted on dispose, then asserts on the
 * parsed values.
 */
namespace DranoVia.Tests;

public class FormatTests
{
    [Fact]
    public void GgufHeaderReadsMetadataAndTensorsInPyTorchOrder()
    {
        using var box = new Sandbox();
        // Sandbox.Gguf writes each shape reversed, so reading back [32000, 4096] shows the parser
        // restores PyTorch order; every tensor gets type 12, which is asserted here as Q4_K.
        var path = box.Gguf("m.gguf", "llama", new() { ["token_embd.weight"] = [32000, 4096], ["blk.0.attn_q.weight"] = [4096, 4096] });

        var header = GgufHeader.Parse(path);

        Assert.Equal(3u, header.Version);
        Assert.Equal(2, header.TensorCount);
        Assert.Equal("llama", header.Architecture);
        Assert.Equal("Test Model", header.Metadata["general.name"]);
        // The alignment is stored as a uint32 and the tokens as an array of three strings; the
        // metadata map holds both as display text, with the array summarized by element type and
        // count rather than by its items.
        Assert.Equal("32", header.Metadata["general.alignment"]);
        Assert.Equal("[string × 3]", header.Metadata["tokenizer.ggml.tokens"]);
        Assert.Equal("Q4_K", header.Tensors["token_embd.weight"].Dtype);
        Assert.Equal([32000L, 4096L], header.Tensors["token_embd.weight"].Shape);
    }

    [Fact]
    public void GgufHeaderRefusesWrongMagicAndTruncation()
    {
        using var box = new Sandbox();
        var path = box.Gguf("m.gguf", "llama", new() { ["token_embd.weight"] = [32000, 4096] });
        var bytes = File.ReadAllBytes(path);

        // Cutting off the last ten bytes lands inside the final tensor record, so parsing must run
        // out of stream rather than return a partial header; the full bytes are then written back
        // with a wrong first magic byte.
        File.WriteAllBytes(path, bytes[..^10]);
        Assert.Throws<EndOfStreamException>(() => GgufHeader.Parse(path));
        bytes[0] = (byte)'X';
        File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => GgufHeader.Parse(path));
    }

    [Fact]
    public void GgufClassifiedByArchitectureUnlessItCarriesADiffusionKeyMap()
    {
        using var box = new Sandbox();
        var llm = box.Gguf("llm.gguf", "llama", new() { ["token_embd.weight"] = [32000, 64], ["blk.0.attn_q.weight"] = [64, 64] });
        // Quantizers often declare the wrong architecture; the keys win.
        var flux = box.Gguf("dit.gguf", "llama", new()
        {
            ["double_blocks.0.img_attn.norm.key_norm.scale"] = [128],
            ["img_in.weight"] = [3072, 64],
            ["guidance_in.in_layer.weight"] = [3072, 256],
        });

        Assert.Equal(ModelKind.Llm, ModelFiles.Classify(llm)!.Kind);
        // A GGUF with no tensors falls back to its declared architecture, and the name aura is
        // expected to map to the family auraflow.
        Assert.Equal("auraflow", ModelFiles.Classify(box.Gguf("dit-q8.gguf", "aura", []))!.Family);
        var diffusion = ModelFiles.Classify(flux)!;
        // The Method value records that the tensor names, not the declared architecture, decided
        // the result.
        Assert.Equal(("flux", ModelKind.DiffusionModel, "gguf-keys"), (diffusion.Family, diffusion.Kind, diffusion.Method));
    }

    [Fact]
    public void QuickHashTellsCopiesFromFilesDifferingInASampledByte()
    {
        using var box = new Sandbox();
        // Five blocks of random bytes from a fixed seed; c differs from a only in its last byte,
        // so the test expects the quick hash to read that byte.
        var data = new byte[5 * Hashing.BlockSize];
        new Random(1).NextBytes(data);
        File.WriteAllBytes(box.At("a.bin"), data);
        File.WriteAllBytes(box.At("b.bin"), data);
        data[^1] ^= 0xFF;
        File.WriteAllBytes(box.At("c.bin"), data);

        Assert.Equal(Hashing.QuickHash(box.At("a.bin")), Hashing.QuickHash(box.At("b.bin")));
        Assert.NotEqual(Hashing.QuickHash(box.At("a.bin")), Hashing.QuickHash(box.At("c.bin")));
    }
}
