/*
 * Drives LibraryScanner.Scan over Sandbox folders with one Catalog kept between calls, checking
 * what is read again, what is cached, what fails and what is pruned. The scanner takes its source,
 * save and trash folders from a config that Sandbox.Config also saves. Each test asserts on the
 * counts Scan returns and on the catalog entries, which are keyed by full path.
 */
namespace DranoVia.Tests;

public class LibraryScannerTests
{
    [Fact]
    public void ScanCataloguesNewFilesThenCachesThemAndRereadsAChangedOne()
    {
        using var box = new Sandbox();
        var a = box.Lora("models/a.safetensors");
        box.Lora("models/b.safetensors", rank: 8);
        var scanner = new LibraryScanner(box.Config([box.At("models")]));
        var seen = new List<string>();
        scanner.OnFileScanned += seen.Add;
        var catalog = new Catalog();

        var first = scanner.Scan(catalog);
        // A marker set by hand on a's entry survives to the end, which shows later scans keep a
        // cached entry as it is instead of rebuilding it.
        catalog.Entries[a].Sha256 = "kept";
        var second = scanner.Scan(catalog);
        box.Lora("models/b.safetensors", rank: 16);
        // The new rank changes b's size and its write time moves a minute ahead, so the third scan
        // must re-read b while a stays cached.
        File.SetLastWriteTimeUtc(box.At("models/b.safetensors"), DateTime.UtcNow.AddMinutes(1));
        var third = scanner.Scan(catalog);

        Assert.Equal((2, 0, 0), (first.Scanned, first.Cached, first.Failed));
        Assert.Equal((0, 2), (second.Scanned, second.Cached));
        Assert.Equal((1, 1), (third.Scanned, third.Cached));
        Assert.Equal("kept", catalog.Entries[a].Sha256);
        // OnFileScanned fires for cached files too: 2 + 2 + (1 + 1) across the three scans gives
        // six.
        Assert.Equal(6, seen.Count);
        Assert.Equal((ModelKind.Lora, "flux", ModelClassifier.Version), (catalog.Entries[a].Info.Kind, catalog.Entries[a].Info.Family, catalog.Entries[a].ClassifierVersion));
    }

    [Fact]
    public void CorruptFileFailsWhileShardsAndDiffusersFoldersAreCatalogued()
    {
        using var box = new Sandbox();
        box.Lora("models/good.safetensors");
        File.WriteAllText(box.At("models/bad.safetensors"), "not a model");
        box.Lora("models/big/model-00001-of-00002.safetensors");
        box.Lora("models/big/model-00002-of-00002.safetensors", rank: 8);
        File.WriteAllText(box.At("models/pipe/model_index.json"), """{"_class_name": "FluxPipeline"}""");
        box.Lora("models/pipe/transformer/diffusion_pytorch_model.safetensors");
        var catalog = new Catalog();

        var result = new LibraryScanner(box.Config([box.At("models")])).Scan(catalog);

        // The four scanned are good, both shards, and the pipe folder as one entry; bad is the
        // single failure, reported as its path followed by a colon.
        Assert.Equal((4, 1), (result.Scanned, result.Failed));
        Assert.StartsWith(box.At("models/bad.safetensors") + ": ", result.Errors.Single());
        // The shard base name, index and count come from the -00002-of-00002 part of the file
        // name.
        Assert.Equal(new ShardInfo("model", 2, 2), catalog.Entries[box.At("models/big/model-00002-of-00002.safetensors")].Shard);
        var folder = catalog.Entries[box.At("models/pipe")];
        Assert.Equal((true, ModelKind.Diffusers, "flux"), (folder.IsFolder, folder.Info.Kind, folder.Info.Family));
        // Files inside a folder holding model_index.json are folded into the folder entry and get
        // no entries of their own.
        Assert.DoesNotContain(catalog.Entries.Keys, k => k.Contains("transformer"));
    }

    [Fact]
    public void DeletedFilesAndRemovedSourcesArePrunedButAMissingRootKeepsItsEntriesAndTheSaveFolderIsARoot()
    {
        using var box = new Sandbox();
        var gone = box.Lora("one/gone.safetensors");
        box.Lora("one/stays.safetensors", rank: 8);
        var dropped = box.Lora("two/x.safetensors");
        var unplugged = box.Lora("usb/y.safetensors");
        box.Lora("one/trash/z.safetensors");
        var filed = box.Lora("saved/loras/flux/filed.safetensors");
        // The trash folder sits inside source one, and saved is not a source at all, yet filed is
        // catalogued because the save folder counts as a root.
        var config = box.Config([box.At("one"), box.At("two"), box.At("usb")], save: box.At("saved"), trash: box.At("one/trash"));
        var catalog = new Catalog();
        new LibraryScanner(config).Scan(catalog);
        Assert.Contains(filed, catalog.Entries.Keys);

        File.Delete(gone);
        File.Delete(filed);
        config.SourceRoots.Remove(box.At("two"));
        Directory.Move(box.At("usb"), box.At("usb-away"));
        new LibraryScanner(config).Scan(catalog);

        // Only stays and y remain: gone and filed were deleted, two was dropped from the sources,
        // z sits in the trash folder, and usb keeps its entries because its root has vanished
        // rather than been removed.
        Assert.Equal([box.At("one/stays.safetensors"), unplugged], catalog.Entries.Keys.Order());
        Assert.DoesNotContain(dropped, catalog.Entries.Keys);
    }
}
