/*
 * Tests MetadataEditor.Apply, which rewrites a safetensors file's metadata in place. A rewrite
 * must keep the tensor table and the data bytes, and a file that fails to parse must be left
 * exactly as it was, with no extra file beside it.
 */
namespace DranoVia.Tests;

public class MetadataEditorTests
{
    [Fact]
    public void ARewriteKeepsTensorsAndDataDeletesNullKeysAndStripsStaleHashes()
    {
        using var box = new Sandbox();
        var path = box.Lora("a.safetensors");
        MetadataEditor.Apply(path, new Dictionary<string, string> { [MetadataEditor.KeyAuthor] = "me" });
        var before = SafetensorsHeader.Parse(path);
        // Sandbox.Lora at rank 4 writes 2048 bytes of tensor data (512 plus 1536), so the last
        // 1000 bytes are pure data that must follow the resized header unchanged.
        var data = File.ReadAllBytes(path)[^1000..];

        // A null value deletes its key, and sshs_model_hash is expected to be gone afterwards even
        // though this edit sets it.
        MetadataEditor.Apply(path, new Dictionary<string, string>
        {
            [MetadataEditor.KeyTitle] = "A title — with ünïcode",
            [MetadataEditor.KeyAuthor] = null!,
            ["sshs_model_hash"] = "stale",
        });
        var after = SafetensorsHeader.Parse(path);

        Assert.Equal(before.Tensors.Keys, after.Tensors.Keys);
        Assert.Equal(data, File.ReadAllBytes(path)[^1000..]);
        Assert.Equal("A title — with ünïcode", MetadataEditor.ReadEditable(after)[MetadataEditor.KeyTitle]);
        Assert.Null(MetadataEditor.ReadEditable(after)[MetadataEditor.KeyAuthor]);
        Assert.False(after.Metadata.ContainsKey("sshs_model_hash"));
        // Metadata keys the edit does not touch are carried over.
        Assert.Equal("flux1", after.Metadata["ss_base_model_version"]);
    }

    [Fact]
    public void AFileThatIsNotSafetensorsIsLeftUntouched()
    {
        using var box = new Sandbox();
        var path = box.At("notes.safetensors");
        File.WriteAllText(path, "just some text, not a model");

        Assert.Throws<InvalidDataException>(() => MetadataEditor.Apply(path, new Dictionary<string, string> { [MetadataEditor.KeyTitle] = "x" }));
        Assert.Equal("just some text, not a model", File.ReadAllText(path));
        // The folder must hold only the original file, with no temp or backup copy left behind.
        Assert.Equal([path], Directory.GetFiles(box.Root));
    }
}
