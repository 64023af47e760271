/*
 * Each public method runs one command of the tv console tool and returns the process exit code, 0
 * or 1. Most commands load the config and the catalog from their fixed paths, hand the work to a
 * Core engine such as the scanner, dedupe engine, enricher, router or wirer, and then save the
 * catalog so hashes and classifications found along the way persist. Commands that move files
 * (Dedupe with apply, Route, and Pull through Route) rescan afterwards so the catalog matches the
 * new locations. The license methods form a chain: keygen writes a private key file, sign reads it
 * to mint a key for an email, and check verifies a key against a public key literal.
 */
namespace DranoVia.Cli;

using System.Security.Cryptography;
using DranoVia.Core;

/// <summary>
/// Holds no fields, so commands share no in-memory state; each one that needs the config or catalog
/// loads it itself.
/// </summary>
static class Commands
{
    public static int Usage()
    {
        Console.WriteLine("""
            DranoVia — one organized drive for all your safetensors models.

            Usage:
              tv init [sourceRoot ...]   write starter config (add your model folders)
              tv scan                    scan sources, classify models, update catalog
              tv status                  show config, catalog and mount state
              tv inspect <file>          print header metadata + classification
              tv audit                   flag files whose leading bytes trigger shell bugs
              tv enrich [--limit N]      hash models, fetch Civitai previews + metadata sidecars
              tv route                   file anything dropped in the drive's Save folder
              tv pull <url>              download a model into the Save folder (HF/Civitai tokens from config)
              tv wire [comfyui-dir]      point a ComfyUI install's extra_model_paths.yaml at the drive
              tv dedupe [--apply]        find byte-identical models; --apply moves duplicates to trash
            """);
        // Returns 1, so a run that ends at the help text exits non-zero.
        return 1;
    }

    public static int Init(string[] roots)
    {
        // A fresh config is built rather than loaded, so SourceRoots holds only the roots passed
        // here.
        var config = new DranoViaConfig();
        // Roots are made absolute against the current directory, so relative arguments still name
        // the same folders when later commands run from elsewhere.
        config.SourceRoots.AddRange(roots.Select(Path.GetFullPath));
        config.Save();
        Console.WriteLine("Config written to " + DranoViaConfig.ConfigPath);
        if (config.SourceRoots.Count == 0)
        {
            Console.WriteLine("Edit it to add your model folders under \"SourceRoots\", then run 'tv scan'.");
        }
        else
        {
            foreach (var r in config.SourceRoots) { Console.WriteLine("  source: " + r); }
        }
        return 0;
    }

    public static int Scan()
    {
        var config = DranoViaConfig.Load();
        var catalog = Catalog.Load(DranoViaConfig.CatalogPath);
        var scanner = new LibraryScanner(config);
        var progress = 0;
        // Counts every scanned file and redraws the count every 25 files; the leading \r returns
        // to the start of the line, so each count overwrites the last.
        scanner.OnFileScanned += _ =>
        {
            progress++;
            if (progress % 25 == 0) { Console.Write($"\r  scanned {progress}..."); }
        };

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = scanner.Scan(catalog);
        // Saved whether or not some files failed, so entries that did scan are kept.
        catalog.Save(DranoViaConfig.CatalogPath);
        // Moves the cursor back to the start of the progress line so the summary is written over
        // it.
        Console.Write("\r");
        Console.WriteLine($"Scan complete in {sw.Elapsed.TotalSeconds:F1}s: {result.Scanned} new/changed, {result.Cached} cached, {result.Failed} failed. {catalog.Entries.Count} models in catalog.");
        // At most 10 errors are listed; with 14 errors, 10 lines print followed by "... and 4 more
        // errors".
        foreach (var e in result.Errors.Take(10)) { Console.WriteLine("  ! " + e); }
        if (result.Errors.Count > 10) { Console.WriteLine($"  ... and {result.Errors.Count - 10} more errors"); }

        PrintSummary(catalog);
        // Returns 1 only when something failed and nothing new was scanned; 3 failures with 1
        // scanned still returns 0, as does a fully cached run.
        return result.Failed > 0 && result.Scanned == 0 ? 1 : 0;
    }

    static void PrintSummary(Catalog catalog)
    {
        // Sharded models count once, because only unsharded entries and shard index 1 pass the
        // filter; rows are grouped by the Kind and Family pair, ordered by Kind, then by count
        // descending.
        var groups = catalog.Entries.Values
            .Where(e => e.Shard is null || e.Shard.Index == 1)
            .GroupBy(e => (e.Info.Kind, e.Info.Family))
            .OrderBy(g => g.Key.Kind).ThenByDescending(g => g.Count());
        Console.WriteLine();
        Console.WriteLine($"{"Kind",-16} {"Family",-16} {"Count",5}");
        Console.WriteLine(new string('-', 40));
        foreach (var g in groups)
        {
            Console.WriteLine($"{g.Key.Kind,-16} {g.Key.Family,-16} {g.Count(),5}");
        }
        // This count has no shard filter, unlike the table, so an unclassified model split into 3
        // shards adds 3 here.
        var unknown = catalog.Entries.Values.Count(e => e.Info.Family == "unknown");
        if (unknown > 0)
        {
            Console.WriteLine($"\n{unknown} unclassified file(s) will appear under browse\\unsorted. " +
                "Run 'tv inspect <file>' on one to see why.");
        }
    }

    static int InspectGguf(string file)
    {
        var header = GgufHeader.Parse(file);
        var info = ModelClassifier.ClassifyGguf(header, file);
        Console.WriteLine("File:       " + file);
        Console.WriteLine($"Format:     GGUF v{header.Version}");
        Console.WriteLine($"Kind:       {info.Kind}");
        Console.WriteLine("Family:     " + info.Family);
        Console.WriteLine($"Confidence: {info.Confidence} (via {info.Method})");
        Console.WriteLine($"Tensors:    {header.TensorCount}");
        Console.WriteLine("Metadata:");
        // Only keys starting with "general." are shown, sorted; values over 100 characters are cut
        // to their first 100 plus "...".
        foreach (var (k, v) in header.Metadata.Where(kv => kv.Key.StartsWith("general."))
            .OrderBy(kv => kv.Key))
        {
            Console.WriteLine("  " + k + " = " + (v.Length > 100 ? v[..100] + "..." : v));
        }
        return 0;
    }

    static int InspectTorch(string file)
    {
        // A file that fails the header check is reported and returns 1 without being parsed.
        if (!TorchPickle.LooksLikeTorch(file))
        {
            Console.WriteLine("File:       " + file);
            Console.WriteLine("Format:     not a PyTorch save (no zip or pickle header) — skipped.");
            return 1;
        }
        var pickle = TorchPickle.Parse(file);
        var info = ModelClassifier.ClassifyTorch(pickle, file);
        var keys = pickle.TensorKeys();
        Console.WriteLine("File:       " + file);
        Console.WriteLine("Format:     PyTorch pickle (read by opcode walk; never unpickled)");
        Console.WriteLine($"Kind:       {info.Kind}");
        Console.WriteLine("Family:     " + info.Family);
        Console.WriteLine($"Confidence: {info.Confidence} (via {info.Method})");
        Console.WriteLine($"Names:      {keys.Count}");
        // Class names are listed sorted, then at most 12 tensor names in sorted order, while the
        // Names line gives the full count.
        foreach (var g in pickle.Globals.OrderBy(g => g))
        {
            Console.WriteLine("  class: " + g);
        }
        foreach (var k in keys.Order().Take(12))
        {
            Console.WriteLine("  " + k);
        }
        return 0;
    }

    /// <summary>Activate supporter features.</summary>
    public static int Unlock(string key)
    {
        // On success the supporter email is read back for the thanks; on failure the error text is
        // printed as given.
        if (Licensing.TryActivate(key, out var error))
        {
            Console.WriteLine($"Thank you for supporting DranoVia, {Licensing.SupporterEmail}! ♥");
            Console.WriteLine("Supporter features are unlocked — forever, no internet required.");
            return 0;
        }
        Console.WriteLine(error);
        return 1;
    }

    /// <summary>Print the identity and verification result for a license key.</summary>
    public static int LicenseCheck(string key)
    {
        // A key that can't be split into email and signature returns 1 before any verification.
        if (!Licensing.TryParseKey(key, out var email, out var sig))
        {
            Console.WriteLine("Unparseable key.");
            return 1;
        }
        // The public key is passed to Verify as a base64 literal here rather than read from a
        // setting.
        var ok = Licensing.Verify(email, sig,
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAElEWpOef4rVs+kIrHKsex4xNkKvZ4yKTytd2UtIF06ecrdKLAnD3+GD/DqtaN1WKqqL0qjoKpKg8F2dgMDPL4Zg==");
        Console.WriteLine("email: " + email);
        Console.WriteLine("signature: " + (ok ? "VALID" : "INVALID"));
        // The exit code mirrors the verification result, so scripts can test a key without reading
        // the output.
        return ok ? 0 : 1;
    }

    /// <summary>Generate the issuer's P-256 key pair. The PRIVATE key must be kept
    /// secret (it mints supporter licenses); the printed PUBLIC key goes into
    /// <see cref="Licensing.PublicKeyBase64"/>.</summary>
    public static int LicenseKeygen()
    {
        // A new P-256 pair on every call; the private half is exported as PKCS#8 and the public
        // half as SubjectPublicKeyInfo, both as base64 text.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pkcs8 = Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey());
        var spki = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        var privFile = Path.Combine(AppContext.BaseDirectory, "license-private.key");
        // WriteAllText replaces any file already at this path, so running keygen again discards
        // the earlier private key, which is what the printed warning refers to.
        File.WriteAllText(privFile, pkcs8);
        Console.WriteLine("PRIVATE key written to " + privFile);
        Console.WriteLine("BACK IT UP and keep it out of any repo — regenerating orphans every issued license.");
        Console.WriteLine();
        Console.WriteLine("PUBLIC key (paste into Licensing.PublicKeyBase64):");
        Console.WriteLine(spki);
        return 0;
    }

    /// <summary>Sign an email with the issuer's private key from a local
    /// license-private.key file (never ship this file). The normalized email is
    /// signed, so the key verifies for any casing a supporter types.</summary>
    public static int LicenseSign(string email)
    {
        // The current directory is checked first, then the app's base directory; if neither has
        // the file, the check below fails and names both places.
        var privFile = File.Exists("license-private.key")
            ? "license-private.key"
            : Path.Combine(AppContext.BaseDirectory, "license-private.key");
        if (!File.Exists(privFile))
        {
            Console.WriteLine($"No license-private.key found (looked in . and {AppContext.BaseDirectory}).");
            return 1;
        }
        // Trim drops surrounding whitespace such as a trailing newline, so the base64 decode sees
        // only the key text written by keygen.
        var pkcs8 = Convert.FromBase64String(File.ReadAllText(privFile).Trim());
        // Created without a curve; importing the PKCS#8 data sets the curve from the key itself.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(pkcs8, out _);
        // The signature covers the normalized email under SHA-256, while MakeKey is handed the
        // email as typed, so a key only verifies against data normalized the same way.
        var sig = ecdsa.SignData(
            System.Text.Encoding.UTF8.GetBytes(Licensing.Normalize(email)),
            HashAlgorithmName.SHA256);
        Console.WriteLine(Licensing.MakeKey(email, sig));
        return 0;
    }

    /// <summary>List byte-identical models and, with apply, move the redundant
    /// copies to the nominated trash folder. Non-destructive: nothing is
    /// deleted — the operator empties the trash whenever they're ready.</summary>
    public static int Dedupe(bool apply)
    {
        var config = DranoViaConfig.Load();
        var catalog = Catalog.Load(DranoViaConfig.CatalogPath);
        // An empty catalog returns 1 before any hashing starts.
        if (catalog.Entries.Count == 0)
        {
            Console.WriteLine("Catalog is empty — run 'tv scan' first.");
            return 1;
        }

        var engine = new DedupeEngine(config);
        engine.OnProgress += (f, s) =>
        {
            // Only "hashing" events are shown, padded to 70 characters so a short file name fully
            // covers a longer one drawn before it.
            if (s == "hashing") { Console.Write(("\r  hashing " + f + "...").PadRight(70)); }
        };
        var report = engine.Analyze(catalog);
        // Persist the hashes computed during analysis.
        catalog.Save(DranoViaConfig.CatalogPath);
        // "\r" padded to 70 gives \r plus 69 spaces, and the final \r returns to the start of the
        // blanked line.
        Console.Write("\r".PadRight(70) + "\r");

        if (report.Groups.Count == 0)
        {
            Console.WriteLine("No duplicates found — every model is unique.");
            return 0;
        }

        Console.WriteLine($"Duplicate report: {report.Groups.Count} group(s), " +
            $"{report.DuplicateFileCount} redundant file(s), " +
            $"{report.TotalWastedBytes / 1024.0 / 1024 / 1024:F1} GB reclaimable.");
        Console.WriteLine();
        foreach (var g in report.Groups)
        {
            // PickKeeper chooses one path per group; that path is labelled keep and every other
            // path dupe.
            var keep = DedupeEngine.PickKeeper(g);
            // 1048576 is 1024 × 1024, so the size prints in whole MB.
            Console.WriteLine($"[{g.FileSize / 1048576.0:N0} MB x{g.Paths.Count}]");
            foreach (var p in g.Paths)
            {
                Console.WriteLine("  " + (p == keep ? "keep" : "dupe") + "  " + p);
            }
        }

        // The trash check comes after the report, so a dry run still lists duplicates with no
        // trash folder; only an apply run returns 1 in that case.
        if (!config.HasTrashDir)
        {
            Console.WriteLine("\nNo trash folder is set — choose one in Settings first. " +
                "Duplicates only ever move somewhere you nominated; nothing has been touched.");
            return apply ? 1 : 0;
        }
        if (!apply)
        {
            Console.WriteLine($"\nRun 'tv dedupe --apply' to move duplicates to {config.ResolveTrashDir()} " +
                "(the oldest copy of each stays where it is; nothing is deleted).");
            return 0;
        }

        // The catalog is saved right after the moves, so their changes persist even if the rescan
        // below throws.
        var applied = engine.Apply(catalog, report);
        catalog.Save(DranoViaConfig.CatalogPath);
        foreach (var e in applied.Errors) { Console.WriteLine("  ! " + e); }
        Console.WriteLine($"\nMoved {applied.Moved.Count} duplicate(s) to {config.ResolveTrashDir()} " +
            $"({applied.ReclaimedBytes / 1024.0 / 1024 / 1024:F1} GB). " +
            "Space is freed when you empty that folder.");
        if (applied.Moved.Count > 0)
        {
            // Rescan so the drive reflects the moved files.
            new LibraryScanner(config).Scan(catalog);
            catalog.Save(DranoViaConfig.CatalogPath);
            Console.WriteLine("The drive updates itself — no rebuild needed.");
        }
        return 0;
    }

    public static int Wire(string? installArg)
    {
        var config = DranoViaConfig.Load();
        List<string> yamls;
        if (installArg is not null)
        {
            // The argument is made absolute first; a null from TryResolveYaml means nothing usable
            // was found there, and the command returns 1.
            var arg = Path.GetFullPath(installArg);
            var resolved = ComfyWirer.TryResolveYaml(arg);
            if (resolved is null)
            {
                Console.WriteLine($"Couldn't find a ComfyUI install or extra_model_paths.yaml at {installArg}. " +
                    "Pass the yaml file directly: tv wire <path\\extra_model_paths.yaml>");
                return 1;
            }
            yamls = new() { resolved };
        }
        else
        {
            // With no argument, every detected install is wired, each through the
            // extra_model_paths.yaml path inside its folder.
            yamls = ComfyWirer.DetectInstalls(config).Select(i => Path.Combine(i, "extra_model_paths.yaml")).ToList();
            if (yamls.Count == 0)
            {
                Console.WriteLine("No ComfyUI install detected next to the configured source roots. " +
                    "Pass a ComfyUI folder or the yaml itself: tv wire <path>");
                return 1;
            }
        }

        foreach (var yaml in yamls)
        {
            // WireYaml returns the path it wired, which is printed and used below to find the
            // install folder.
            var wired = ComfyWirer.WireYaml(yaml, config.DriveLetter);
            Console.WriteLine("Wired " + wired);
            // A source root inside this install means its pickers list those
            // models twice — once through the native path, once via the drive.
            // Only warn: extra_model_paths entries are additive.
            var installDir = Path.GetDirectoryName(wired)!;
            // A plain case-insensitive prefix test on the path text, comparing each source root
            // with the yaml's folder.
            if (config.SourceRoots.Any(r => r.StartsWith(installDir, StringComparison.OrdinalIgnoreCase)))
            {
                Console.WriteLine("  note: this install's own models folder is a DranoVia source, so its pickers will list models twice (native path + organized drive path).");
            }
        }
        Console.WriteLine("Restart ComfyUI to pick up the new paths.");
        return 0;
    }

    public static int Route()
    {
        var config = DranoViaConfig.Load();
        // RouteAll does every move; this method only reports the results and refreshes the
        // catalog.
        var result = new SaveRouter(config).RouteAll();
        // Show destinations relative to the save folder when one is set.
        var saveRoot = config.HasSaveRoot ? config.ResolveSaveRoot() : null;
        foreach (var (src, dst) in result.Moved)
        {
            // With a save root of D:\Save, a destination D:\Save\loras\a.safetensors prints as
            // <save>\loras\a.safetensors.
            Console.WriteLine("  " + Path.GetFileName(src) + " -> " + (saveRoot is null ? dst : dst.Replace(saveRoot, "<save>")));
        }
        foreach (var e in result.Errors) { Console.WriteLine("  ! " + e); }
        Console.WriteLine($"Routed {result.Moved.Count} file(s), {result.Skipped} skipped/duplicate.");
        // The hint appears only when no save folder is set and files were skipped.
        if (saveRoot is null && result.Skipped > 0)
        {
            Console.WriteLine("No save folder is set — choose one in Settings and anything waiting will be filed.");
        }
        // The catalog is loaded and rescanned only when something moved; otherwise it is never
        // read.
        if (result.Moved.Count > 0)
        {
            var catalog = Catalog.Load(DranoViaConfig.CatalogPath);
            new LibraryScanner(config).Scan(catalog);
            catalog.Save(DranoViaConfig.CatalogPath);
            Console.WriteLine("The drive updates itself — no rebuild needed.");
        }
        return 0;
    }

    public static async Task<int> Pull(string url)
    {
        var config = DranoViaConfig.Load();
        // Checked before any network access, so nothing is downloaded without a place to put it.
        if (!config.HasSaveRoot)
        {
            Console.WriteLine("Set a save folder in Settings first — that's where downloads are filed.");
            return 1;
        }

        try
        {
            // The progress callback rewrites the same console line; trailing spaces cover
            // leftovers from a longer previous message.
            var file = await Downloader.FetchAsync(config, url, p => { Console.Write("\r  " + p + "   "); });
            Console.WriteLine($"\rDownloaded {Path.GetFileName(file)} " +
                $"({new FileInfo(file).Length / (1024 * 1024)} MB).");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            Console.WriteLine("Download failed: " + ex.Message);
            return 1;
        }
        // Route then files the download, along with anything else waiting in the save folder, and
        // its exit code becomes Pull's.
        return Route();
    }

    /// <summary>Enrich specific files — a path on the drive, a catalog path, or a
    /// bare filename matched against the catalog.</summary>
    public static async Task<int> EnrichFiles(string[] files)
    {
        var config = DranoViaConfig.Load();
        var catalog = Catalog.Load(DranoViaConfig.CatalogPath);
        // Maps drive paths to catalog keys, ignoring case; with DriveLetter "M", a placement
        // "loras\x.safetensors" is stored as "M:\loras\x.safetensors".
        var placements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (rel, cat) in new ModelPlacements(config).Build(catalog))
        {
            placements[Path.Combine(config.DriveLetter + ":\\", rel)] = cat;
        }
        var keys = new List<string>();
        foreach (var f in files)
        {
            var path = f;
            // A path beginning with the drive letter (either case) and a colon loses its first
            // three characters and is joined to ViewRoot, so "m:\a\b.safetensors" becomes
            // ViewRoot\a\b.safetensors.
            if (path.Length > 2 && char.ToUpperInvariant(path[0]) == char.ToUpperInvariant(config.DriveLetter[0]) && path[1] == ':')
            {
                path = Path.Combine(config.ViewRoot, path[3..]);
            }
            // Resolution order is placement lookup, then an exact catalog key, then a bare
            // file-name match.
            if (placements.TryGetValue(path, out var cat))
            {
                keys.Add(cat);
            }
            else if (catalog.Entries.ContainsKey(path))
            {
                keys.Add(path);
            }
            else
            {
                var name = Path.GetFileName(f);
                // The first catalog key with the same file name (ignoring case) wins when several
                // share it.
                var match = catalog.Entries.Keys.FirstOrDefault(k =>
                    string.Equals(Path.GetFileName(k), name, StringComparison.OrdinalIgnoreCase));
                if (match is not null) { keys.Add(match); }
                else { Console.WriteLine("  ? not in catalog: " + f); }
            }
        }
        // Returns 1 when no argument resolved to a catalog entry.
        if (keys.Count == 0)
        {
            Console.WriteLine("Nothing to enrich.");
            return 1;
        }

        Console.WriteLine($"Enriching {keys.Count} file(s):");
        foreach (var k in keys) { Console.WriteLine("  " + Path.GetFileName(k)); }
        var enricher = new CivitaiEnricher(config);
        enricher.OnProgress += (file, status) => Console.WriteLine($"  {file}: {status}");
        // int.MaxValue as the limit means no cap, so every resolved key is processed.
        var result = await enricher.EnrichAsync(catalog, int.MaxValue, keys);
        catalog.Save(DranoViaConfig.CatalogPath);
        Console.WriteLine($"Enrich: {result.Hashed} hashed, {result.Found} found, {result.NotFound} not on Civitai.");
        foreach (var e in result.Errors) { Console.WriteLine("  ! " + e); }
        return 0;
    }

    public static async Task<int> Enrich(int limit)
    {
        var config = DranoViaConfig.Load();
        var catalog = Catalog.Load(DranoViaConfig.CatalogPath);
        if (catalog.Entries.Count == 0)
        {
            Console.WriteLine("Catalog is empty — run 'tv scan' first.");
            return 1;
        }
        // Counts entries with no Civitai data yet, i.e. ones never looked up.
        var pending = catalog.Entries.Values.Count(e => e.Civitai is null);
        // The limit is mentioned only when it is below int.MaxValue, the value used here to mean
        // no limit.
        Console.WriteLine($"{pending} model(s) not yet looked up" + (limit < int.MaxValue ? $"; processing up to {limit} (smallest first)." : "."));

        var enricher = new CivitaiEnricher(config);
        enricher.OnProgress += (file, status) =>
        {
            // Only "found" statuses print; status[7..] drops the first seven characters, so
            // "found: name" prints "name".
            if (status.StartsWith("found"))
            {
                Console.WriteLine($"  + {file}: {status[7..]}");
            }
        };
        var result = await enricher.EnrichAsync(catalog, limit);
        catalog.Save(DranoViaConfig.CatalogPath);
        Console.WriteLine($"Enrich: {result.Hashed} hashed, {result.Found} found on Civitai, {result.NotFound} not on Civitai, {result.Skipped} skipped.");
        foreach (var e in result.Errors) { Console.WriteLine("  ! " + e); }
        return 0;
    }

    public static int Audit()
    {
        var catalog = Catalog.Load(DranoViaConfig.CatalogPath);
        if (catalog.Entries.Count == 0)
        {
            Console.WriteLine("Catalog is empty — run 'tv scan' first.");
            return 1;
        }
        var suspect = new List<string>();
        var mz = new List<string>();
        foreach (var path in catalog.Entries.Keys)
        {
            // Catalog entries whose file is gone, files under 2 bytes and files that raise
            // IOException while opening or reading are skipped.
            if (!File.Exists(path)) { continue; }
            Span<byte> head = stackalloc byte[2];
            try
            {
                using var fs = File.OpenRead(path);
                if (fs.Read(head) < 2) { continue; }
            }
            catch (IOException) { continue; }
            // A leading 0x30 takes precedence; the "MZ" check runs only when the first byte is
            // something else.
            if (head[0] == 0x30) { suspect.Add(path); }
            else if (head[0] == 'M' && head[1] == 'Z') { mz.Add(path); }
        }
        // Flagged files are only reported; every path that gets this far returns 0.
        if (suspect.Count == 0 && mz.Count == 0)
        {
            Console.WriteLine("No files with hazardous leading bytes found.");
            return 0;
        }
        if (suspect.Count > 0)
        {
            Console.WriteLine($"{suspect.Count} file(s) start with an ASN.1 byte (0x30). Windows shows a");
            Console.WriteLine("\"Digital Signatures\" tab on these in file Properties — opening that tab");
            Console.WriteLine("crashes Explorer. The files are fine; avoid that tab, or remove the");
            Console.WriteLine("CryptoSignMenu handler from HKCR\\*\\shellex\\PropertySheetHandlers (admin).");
            Console.WriteLine();
            foreach (var p in suspect) { Console.WriteLine("  " + p); }
        }
        if (mz.Count > 0)
        {
            Console.WriteLine($"\n{mz.Count} file(s) start with \"MZ\" and can be mistaken for executables:");
            foreach (var p in mz) { Console.WriteLine("  " + p); }
        }
        return 0;
    }

    public static int Status()
    {
        var config = DranoViaConfig.Load();
        var catalog = Catalog.Load(DranoViaConfig.CatalogPath);
        Console.WriteLine($"Config:  {DranoViaConfig.ConfigPath}");
        foreach (var r in config.SourceRoots) { Console.WriteLine("  source: " + r); }
        Console.WriteLine("View:    " + config.ViewRoot);
        Console.WriteLine($"Catalog: {catalog.Entries.Count} models");
        // Only the first character of DriveLetter is passed; a null result is printed as not
        // mounted.
        var target = DriveLetters.Describe(config.DriveLetter[0]);
        Console.WriteLine(target is null
            ? $"Drive:   {config.DriveLetter.ToUpperInvariant()}: not mounted"
            : $"Drive:   {config.DriveLetter.ToUpperInvariant()}: -> {target}");
        return 0;
    }

    public static int Inspect(string file)
    {
        if (!File.Exists(file))
        {
            Console.WriteLine("Not found: " + file);
            return 1;
        }
        // .gguf is matched regardless of case, while .pth, .pt and .ckpt are matched exactly; any
        // other file goes to the safetensors parser below.
        if (Path.GetExtension(file).Equals(".gguf", StringComparison.OrdinalIgnoreCase))
        {
            return InspectGguf(file);
        }
        if (Path.GetExtension(file) is ".pth" or ".pt" or ".ckpt")
        {
            return InspectTorch(file);
        }
        var header = SafetensorsHeader.Parse(file);
        var info = ModelClassifier.Classify(header, file);
        Console.WriteLine("File:       " + file);
        Console.WriteLine($"Kind:       {info.Kind}");
        Console.WriteLine("Family:     " + info.Family);
        // The LoRA line prints only when the classifier set a format.
        if (info.LoraFormat is not null)
        {
            Console.WriteLine($"LoRAFormat: {info.LoraFormat} ({info.LoraVariant})");
        }
        Console.WriteLine($"Confidence: {info.Confidence} (via {info.Method})");
        Console.WriteLine($"Tensors:    {header.Tensors.Count}");
        if (header.Metadata.Count > 0)
        {
            Console.WriteLine("Metadata:");
            foreach (var (k, v) in header.Metadata.OrderBy(kv => kv.Key))
            {
                var shown = v.Length > 100 ? v[..100] + "..." : v;
                Console.WriteLine("  " + k + " = " + shown);
            }
        }
        Console.WriteLine("First tensor keys:");
        // At most the first 15 keys in the header's order, each with its shape joined by 'x', e.g.
        // [320, 4, 3, 3] prints 320x4x3x3.
        foreach (var key in header.Tensors.Keys.Take(15))
        {
            Console.WriteLine($"  {key}  {string.Join('x', header.Tensors[key].Shape)}");
        }
        return 0;
    }
}
