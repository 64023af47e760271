/*
 * Runs tv commands in-process through Sandbox.Tv, which returns the exit code and the printed
 * output. Each test sets up files and config through the Sandbox, runs one or more commands in
 * order, and checks the output and code. Many tests then reread the saved state through
 * DranoViaConfig.Load and Catalog.Load(DranoViaConfig.CatalogPath), or check which files were
 * created, moved or removed.
 */
using static DranoVia.Tests.Sandbox;

namespace DranoVia.Tests;

/// <summary>Each command as the tv program runs it, on an app-data folder of the test's own.</summary>
public class CommandTests
{
    [Fact]
    public void InitSavesAbsoluteRootsAndScanPrintsTheSummary()
    {
        using var box = new Sandbox();
        box.Lora("models/a.safetensors");
        // init is given the relative path "models". The current folder makes it resolve under
        // box.Root, and the test checks that the absolute path was saved.
        Directory.SetCurrentDirectory(box.Root);

        var init = Tv("init", "models");
        var scan = Tv("scan");
        var status = Tv("status");

        Assert.Equal(0, init.Code);
        Assert.Equal([box.At("models")], DranoViaConfig.Load().SourceRoots);
        Assert.Equal(0, scan.Code);
        Assert.Contains("1 new/changed, 0 cached, 0 failed. 1 models in catalog.", scan.Output);
        Assert.Matches(@"Lora\s+flux\s+1", scan.Output);
        // The uppercased path is still found, so catalog keys are matched regardless of case.
        Assert.True(Catalog.Load(DranoViaConfig.CatalogPath).Entries.ContainsKey(box.At("models/a.safetensors").ToUpperInvariant()));
        Assert.Equal(0, status.Code);
        Assert.Contains("Catalog: 1 models", status.Output);
        // With no letter configured, status reports drive T:.
        Assert.Contains("Drive:   T: not mounted", status.Output);
    }

    [Fact]
    public void InspectReadsEachFormatAndRefusesWhatIsNoTorchSave()
    {
        using var box = new Sandbox();
        var gguf = box.Gguf("m.gguf", "llama", new() { ["token_embd.weight"] = [32000, 64] });
        var torch = box.Torch("m.pt", "conv_first.weight", "conv_first.bias");
        // Protocol 4 names the dict's class with STACK_GLOBAL (0x93) before the keys.
        File.WriteAllBytes(box.At("p4.pt"), [0x80, 4, 0x8c, 11, .. "collections"u8, 0x8c, 11, .. "OrderedDict"u8, 0x93, (byte)')', (byte)'R', .. File.ReadAllBytes(torch)[3..]]);
        // Five double-block and twenty single-block keys; inspect names this mix of key counts
        // klein-4b.
        var klein = box.Safetensors("klein.safetensors", Enumerable.Range(0, 5).Select(i => $"transformer.transformer_blocks.{i}.attn.to_q.lora_A.weight")
            .Concat(Enumerable.Range(0, 20).Select(i => $"transformer.single_transformer_blocks.{i}.attn.to_q.lora_A.weight"))
            .ToDictionary(k => k, _ => new long[] { 4, 8 }));
        // Text with a .pt extension is not a torch save, so inspect exits with code 1.
        File.WriteAllText(box.At("notes.pt"), "hello");

        var lora = Tv("inspect", box.Lora("a.safetensors"));

        Assert.Equal(0, lora.Code);
        Assert.Contains("LoRAFormat: kohya", lora.Output);
        Assert.Contains("Format:     GGUF v3", Tv("inspect", gguf).Output);
        Assert.Contains("PyTorch pickle", Tv("inspect", torch).Output);
        Assert.Contains("  conv_first.weight", Tv("inspect", box.At("p4.pt")).Output);
        Assert.Contains("Family:     klein-4b", Tv("inspect", klein).Output);
        Assert.Equal(1, Tv("inspect", box.At("notes.pt")).Code);
    }

    [Fact]
    public void AuditListsFilesStartingWithAnAsn1ByteOrMz()
    {
        using var box = new Sandbox();
        var catalog = new Catalog();
        // The text "0x" starts with the character '0', which is byte 0x30, so asn.safetensors
        // counts as ASN.1. "MZ" is counted separately, and "ab" matches neither.
        foreach (var (name, head) in new[] { ("asn.safetensors", "0x"), ("exe.safetensors", "MZ"), ("ok.safetensors", "ab") })
        {
            File.WriteAllText(box.At(name), head);
            catalog.Entries[box.At(name)] = new CatalogEntry { Size = 2, MTimeTicks = 1, Info = ModelInfo.Unknown() };
        }
        // The catalog is saved directly, so audit runs without a scan.
        catalog.Save(DranoViaConfig.CatalogPath);

        var audit = Tv("audit");

        Assert.Contains("1 file(s) start with an ASN.1 byte (0x30)", audit.Output);
        Assert.Contains("1 file(s) start with \"MZ\"", audit.Output);
        Assert.DoesNotContain("ok.safetensors", audit.Output);
    }

    [Fact]
    public void EnrichAsksTheConfiguredServer()
    {
        using var box = new Sandbox();
        var model = box.Lora("models/a.safetensors");
        var config = box.Config([box.At("models")]);
        using var standIn = CivitaiEnricherTests.StandIn(box, config, model);
        config.Save();
        Tv("scan");

        var enrich = Tv("enrich");

        Assert.Contains("+ a.safetensors: Model a", enrich.Output);
        Assert.Contains("Enrich: 1 hashed, 1 found on Civitai", enrich.Output);
        Assert.True(File.Exists(box.At("models/a.civitai.info")));
    }

    [Fact]
    public void RouteFilesTheInboxRemovesDuplicatesAndWaitsWithoutASaveFolder()
    {
        using var box = new Sandbox();
        var config = box.Config([box.At("models")]);
        var waiting = box.Lora(Path.Combine(config.InboxDir, "a.safetensors"));

        // With no save folder, route leaves the file in the inbox.
        var wait = Tv("route");
        // The second Config call adds a save folder, and the next route files the LoRA under
        // loras\flux.
        box.Config([box.At("models")], save: box.At("models/saved"));
        var filed = Tv("route");
        box.Lora(Path.Combine(config.InboxDir, "a.safetensors"));
        // The same file dropped again is a duplicate. It is not filed but removed from the inbox,
        // so the catalog keeps one entry.
        var duplicate = Tv("route");

        Assert.Contains("No save folder is set", wait.Output);
        Assert.Contains("Routed 1 file(s)", filed.Output);
        Assert.True(File.Exists(box.At("models/saved/loras/flux/a.safetensors")));
        Assert.Contains("Routed 0 file(s), 1 skipped/duplicate.", duplicate.Output);
        Assert.False(File.Exists(waiting));
        Assert.Single(Catalog.Load(DranoViaConfig.CatalogPath).Entries);
    }

    [Fact]
    public void PullDownloadsIntoTheInboxAndFilesIt()
    {
        using var box = new Sandbox();
        var config = box.Config([box.At("models")], save: box.At("models/saved"));
        using var server = CivitaiEnricherTests.StandIn(box, config);
        box.Lora("civitai/pulled.safetensors");

        var pull = Tv("pull", config.CivitaiUrl + "/pulled.safetensors");

        Assert.Equal(0, pull.Code);
        Assert.Contains("Downloaded pulled.safetensors", pull.Output);
        Assert.True(File.Exists(box.At("models/saved/loras/flux/pulled.safetensors")));
    }

    [Fact]
    public void WireWritesTheBlockOnceAndBacksUpTheUsersFileOnce()
    {
        using var box = new Sandbox();
        box.Config([]);
        // A main.py and a comfy folder are the contents this test gives the ComfyUI folder it
        // wires.
        File.WriteAllText(box.At("ComfyUI/main.py"), "");
        Directory.CreateDirectory(box.At("ComfyUI/comfy"));
        var yaml = box.At("ComfyUI/extra_model_paths.yaml");
        File.WriteAllText(yaml, "mine:\n  base_path: D:\\models\n");

        var first = Tv("wire", box.At("ComfyUI"));
        var written = File.ReadAllText(yaml);
        // The second run must leave the file as the first run wrote it and must not overwrite the
        // backup. The backup keeps the user's original text.
        Tv("wire", box.At("ComfyUI"));

        Assert.Equal(0, first.Code);
        Assert.StartsWith("mine:", written);
        Assert.Contains("base_path: T:\\models", written);
        Assert.Equal(written, File.ReadAllText(yaml));
        Assert.Equal("mine:\n  base_path: D:\\models\n", File.ReadAllText(yaml + ".tv-backup"));
    }

    [Fact]
    public void DedupeReportsAndMovesTheNewerCopyOnlyIntoATrashFolder()
    {
        using var box = new Sandbox();
        var keeper = box.Lora("models/a/x.safetensors");
        var copy = box.Lora("models/b/x.safetensors");
        // The keeper is made a day older. dedupe keeps the older copy and names the newer one as
        // the dupe.
        File.SetLastWriteTimeUtc(keeper, DateTime.UtcNow.AddDays(-1));
        box.Config([box.At("models")]);
        Tv("scan");

        var report = Tv("dedupe");
        // Without a trash folder, --apply exits with code 1 and moves nothing.
        var refused = Tv("dedupe", "--apply");
        box.Config([box.At("models")], trash: box.At("models/trash"));
        var applied = Tv("dedupe", "--apply");

        Assert.Contains("  keep  " + keeper, report.Output);
        Assert.Contains("  dupe  " + copy, report.Output);
        Assert.Equal(1, refused.Code);
        Assert.Equal(0, applied.Code);
        Assert.True(File.Exists(keeper));
        Assert.False(File.Exists(copy));
        // The moved copy lands under kind and family folders in trash, and only the keeper stays
        // in the catalog.
        Assert.True(File.Exists(box.At("models/trash/loras/flux/x.safetensors")));
        Assert.Equal([keeper], Catalog.Load(DranoViaConfig.CatalogPath).Entries.Keys);
    }

    [Fact]
    public void KeysNotSignedByTheIssuerAreRefusedAndReportedInvalid()
    {
        using var box = new Sandbox();
        Directory.SetCurrentDirectory(box.Root);
        // license-keygen leaves its private key beside the test binaries. The finally block
        // removes it so other tests and later runs do not find it.
        var privateKey = Path.Combine(AppContext.BaseDirectory, "license-private.key");
        try
        {
            var keygen = Tv("license-keygen");
            var key = Tv("license-sign", "Jane@Example.com").Output.Trim();
            var check = Tv("license-check", key);
            var unlock = Tv("unlock", key);

            // The new public key is the last line of keygen's output. The key verifies against it,
            // but license-check and unlock still reject it, so they check against another key, not
            // the one just made.
            var publicKey = keygen.Output.Trim().Split('\n')[^1];
            Assert.True(Licensing.TryParseKey(key, out var email, out var signature));
            Assert.True(Licensing.Verify(email, signature, publicKey));
            Assert.Equal(1, check.Code);
            Assert.Contains("signature: INVALID", check.Output);
            Assert.Equal(1, unlock.Code);
            // A failed unlock leaves no supporter email set.
            Assert.Null(Licensing.SupporterEmail);
        }
        finally
        {
            File.Delete(privateKey);
        }
    }

    [Fact]
    public void AnUnknownCommandPrintsUsage()
    {
        // Any name that is not a command gives exit code 1 and the usage text.
        var usage = Tv("frobnicate");

        Assert.Equal(1, usage.Code);
        Assert.Contains("Usage:", usage.Output);
    }
}
