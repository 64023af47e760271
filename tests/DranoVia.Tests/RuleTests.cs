/*
 * Checks rules under routing, placement and ComfyUI wiring directly. SaveRouter picks a
 * destination for each inbox file from the ordered routing rules, ModelPlacements turns catalog
 * entries and view patterns into relative paths, and ComfyWirer keeps its own block inside a YAML
 * text. The placement tests vary the shared FluxLora through with-expressions.
 */
namespace DranoVia.Tests;

/// <summary>The rules the commands and the drive rest on that no command test reaches.</summary>
public class RuleTests
{
    /// <summary>
    /// A high-confidence kohya Flux LoRA, so every pattern token has a value unless a test clears
    /// one.
    /// </summary>
    private static readonly ModelInfo FluxLora = new() { Family = "flux", Kind = ModelKind.Lora, LoraFormat = "kohya", Confidence = Confidence.High, Method = "keys" };

    [Fact]
    public void TheFirstMatchingRouteWinsAndAnEmptyDestinationFallsThroughToTheSaveFolder()
    {
        using var box = new Sandbox();
        var config = box.Config([], save: box.At("save"));
        // Kind and family match regardless of case, so a is caught by the first rule and the
        // second is never reached.
        config.RoutingRules.AddRange([
            new RoutingRule { Kind = "lora", Family = "FLUX", Destination = box.At("flux-loras") },
            new RoutingRule { Kind = "Lora", Destination = box.At("all-loras") },
        ]);
        box.Lora(Path.Combine(config.InboxDir, "a.safetensors"));
        new SaveRouter(config).RouteAll();
        // Inserted first, this rule matches b, but its empty destination sends b to the save
        // folder rather than leaving it without a target.
        config.RoutingRules.Insert(0, new RoutingRule { Kind = "Lora", Destination = "" });
        box.Lora(Path.Combine(config.InboxDir, "b.safetensors"), rank: 8);
        new SaveRouter(config).RouteAll();

        // A routed file lands in its destination under a kind folder and then a family folder.
        Assert.True(File.Exists(box.At("flux-loras/loras/flux/a.safetensors")));
        Assert.True(File.Exists(box.At("save/loras/flux/b.safetensors")));
    }

    [Fact]
    public void ViewPatternsLeaveOutModelsATokenHasNoValueFor()
    {
        var ticks = new DateTime(2023, 6, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
        var unformatted = FluxLora with { LoraFormat = null };

        // Either slash separates the pattern's parts, and the result is joined with the platform
        // separator; {year} is read from the given ticks, 2023 here.
        Assert.Equal(Path.Combine("2023", "loras"), ModelPlacements.ExpandViewPattern(@"{year}\{kind}", "loras", "flux", FluxLora, "", ticks));
        // Without ticks, {year} has no value, so the whole pattern expands to null.
        Assert.Null(ModelPlacements.ExpandViewPattern("{year}", "loras", "flux", FluxLora));
        // {drive} becomes drive- plus the upper-cased letter of a Windows-style path, and has no
        // value for a rooted Unix path.
        Assert.Equal(Path.Combine("drive-E", "flux"), ModelPlacements.ExpandViewPattern("{drive}/{family}", "loras", "flux", FluxLora, @"e:\models\a.safetensors"));
        Assert.Null(ModelPlacements.ExpandViewPattern("{drive}", "loras", "flux", FluxLora, "/models/a.safetensors"));
        // Token names match regardless of case.
        Assert.Equal("kohya", ModelPlacements.ExpandViewPattern("{FORMAT}", "loras", "flux", FluxLora));
        Assert.Null(ModelPlacements.ExpandViewPattern("{format}", "loras", "flux", unformatted));
    }

    [Fact]
    public void OnlyTheFirstShardIsPlacedAndUnknownFamiliesGoToUnsorted()
    {
        var config = new DranoViaConfig { CustomViews = [new CustomView { Name = "by format", Pattern = "{format}" }] };
        var catalog = new Catalog();
        // The two entries are shards 1 and 2 of the same model; only the first is placed, under
        // its own file name.
        catalog.Entries["/m/model-00001-of-00002.safetensors"] = new CatalogEntry { Size = 1, MTimeTicks = 1, Info = FluxLora, Shard = new("model", 1, 2) };
        catalog.Entries["/m/model-00002-of-00002.safetensors"] = new CatalogEntry { Size = 1, MTimeTicks = 1, Info = FluxLora, Shard = new("model", 2, 2) };
        catalog.Entries["/m/odd.safetensors"] = new CatalogEntry { Size = 1, MTimeTicks = 1, Info = ModelInfo.Unknown(ModelKind.Vae) };

        var placements = new ModelPlacements(config).Build(catalog);

        Assert.DoesNotContain("/m/model-00002-of-00002.safetensors", placements.Values);
        Assert.Equal("/m/model-00001-of-00002.safetensors", placements[Path.Combine("browse", "by format", "kohya", "model-00001-of-00002.safetensors")]);
        // A model of unknown family goes to _unsorted under its kind folder and to
        // browse/unsorted, and is left out of any custom view that its pattern has no value for.
        Assert.Equal("/m/odd.safetensors", placements[Path.Combine("models", "vae", "_unsorted", "odd.safetensors")]);
        Assert.Equal("/m/odd.safetensors", placements[Path.Combine("browse", "unsorted", "odd.safetensors")]);
        Assert.DoesNotContain(placements.Keys, k => k.Contains("by format") && k.Contains("odd"));
    }

    [Fact]
    public void ComfyWirerReplacesItsBlockInPlaceAndAppendsWhenMarkersAreIncomplete()
    {
        var old = ComfyWirer.BuildYamlBlock("e");
        var fresh = ComfyWirer.BuildYamlBlock("t");

        // The old block is swapped for the fresh one, and the three blank lines before it shrink
        // to one, as the expected text shows.
        var replaced = ComfyWirer.UpdateYamlContent("before: 1\n\n\n" + old + "\n\nafter: 2\n", fresh);
        // A lone marker line does not make a complete block, so the text is kept and the fresh
        // block is appended after one blank line, ending in a newline.
        var appended = ComfyWirer.UpdateYamlContent("# <<< dranovia <<<\nmine: 1\n", fresh);

        Assert.Equal("before: 1\n\n" + fresh + "\n\nafter: 2\n", replaced);
        Assert.Equal("# <<< dranovia <<<\nmine: 1\n\n" + fresh + "\n", appended);
    }
}
