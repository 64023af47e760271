using System.Text.Json;
using DranoVia.Stubs.Civitai;

namespace DranoVia.Tests;

public class CivitaiEnricherTests
{
    /// <summary>Serves a record (with a preview) for each given model file from a stand-in on a free port.</summary>
    internal static CivitaiStandIn StandIn(Sandbox box, DranoViaConfig config, params string[] known)
    {
        var port = Sandbox.FreePort();
        // Must be set before the records are written, since each record's image url is built from
        // it.
        config.CivitaiUrl = $"http://127.0.0.1:{port}";
        // The test later compares these exact bytes with the preview saved beside the model.
        File.WriteAllBytes(box.At("civitai/preview.png"), [0x89, 0x50, 0x4E, 0x47]);
        foreach (var model in known)
        {
            var name = Path.GetFileNameWithoutExtension(model);
            File.WriteAllText(box.At($"civitai/{name}.json"), JsonSerializer.Serialize(new
            {
                id = 2, modelId = 1, name = "v1", model = new { name = "Model " + name }, baseModel = "Flux.1 D",
                trainedWords = new[] { "word" }, images = new[] { new { url = $"{config.CivitaiUrl}/preview.png", type = "image" } },
                files = new[] { new { hashes = new { SHA256 = Hashing.Sha256(model).ToLowerInvariant() } } },
            }));
        }
        return new CivitaiStandIn(box.At("civitai"), port);
    }

    private static (Catalog, DranoViaConfig) Library(Sandbox box)
    {
        box.Lora("models/hit.safetensors");
        // Rank 8 makes this file differ from hit. The limit test relies on hit being the smaller
        // of the two.
        box.Lora("models/miss.safetensors", rank: 8);
        var config = box.Config([box.At("models")]);
        var catalog = new Catalog();
        new LibraryScanner(config).Scan(catalog);
        return (catalog, config);
    }

    [Fact]
    public async Task AHitWritesSidecarsAndAMissIsRecordedAndSkippedNextTime()
    {
        using var box = new Sandbox();
        var (catalog, config) = Library(box);
        var hit = box.At("models/hit.safetensors");
        using var standIn = StandIn(box, config, hit);
        var enricher = new CivitaiEnricher(config);
        var progress = new List<string>();
        enricher.OnProgress += (file, status) => progress.Add($"{file}: {status}");

        // int.MaxValue means no limit, so both files are hashed on the first run.
        var first = await enricher.EnrichAsync(catalog, int.MaxValue);
        var second = await enricher.EnrichAsync(catalog, int.MaxValue);

        Assert.Equal((2, 1, 1, 0), (first.Hashed, first.Found, first.NotFound, first.Errors.Count));
        Assert.Contains("hit.safetensors: found: Model hit", progress);
        Assert.Equal(Hashing.Sha256(hit), catalog.Entries[hit].Sha256);
        Assert.Equal(("Model hit", "Flux.1 D"), (catalog.Entries[hit].Civitai!.Name, catalog.Entries[hit].Civitai!.BaseModel));
        Assert.True(catalog.Entries[box.At("models/miss.safetensors")].Civitai!.NotFound);
        Assert.Contains("Model hit", File.ReadAllText(box.At("models/hit.civitai.info")));
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], File.ReadAllBytes(box.At("models/hit.preview.png")));
        // The second run hashes nothing. The miss was recorded as NotFound and the hit already has
        // its data, so neither is asked again.
        Assert.Equal((0, 0, 0), (second.Hashed, second.Found, second.NotFound));
    }

    [Fact]
    public async Task LimitTakesTheSmallestFirstAndNamedKeysAreLookedUpAgain()
    {
        using var box = new Sandbox();
        var (catalog, config) = Library(box);
        using var standIn = StandIn(box, config, box.At("models/hit.safetensors"));
        var enricher = new CivitaiEnricher(config);

        // A limit of 1 takes only the smallest file, hit, and leaves miss with no Civitai record
        // at all.
        var limited = await enricher.EnrichAsync(catalog, 1);
        var named = await enricher.EnrichAsync(catalog, int.MaxValue, [box.At("models/hit.safetensors")]);

        Assert.Equal((1, 1), (limited.Hashed, limited.Found));
        Assert.Null(catalog.Entries[box.At("models/miss.safetensors")].Civitai);
        // Named again, hit is looked up once more even though it was already found. Hashed is 0
        // because its stored hash is reused.
        Assert.Equal((0, 1), (named.Hashed, named.Found));
    }

    [Fact]
    public async Task AMissingFileIsSkippedAndAnUnreachableServerGivesAnErrorPerFile()
    {
        using var box = new Sandbox();
        var (catalog, config) = Library(box);
        // The deleted file counts as skipped rather than as an error.
        File.Delete(box.At("models/miss.safetensors"));
        // A free port with nothing listening, so every lookup fails to connect.
        config.CivitaiUrl = $"http://127.0.0.1:{Sandbox.FreePort()}";

        var result = await new CivitaiEnricher(config).EnrichAsync(catalog, int.MaxValue);

        Assert.Equal((1, 1, 0), (result.Skipped, result.Hashed, result.Found));
        Assert.StartsWith("hit.safetensors: ", result.Errors.Single());
        // A failed lookup leaves no Civitai record, so a later run will try the file again.
        Assert.Null(catalog.Entries[box.At("models/hit.safetensors")].Civitai);
    }
}
