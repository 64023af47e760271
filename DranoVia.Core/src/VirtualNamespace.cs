namespace DranoVia.Core;

/// <summary>
/// The tree of virtual paths: each catalogued model where the configured layout
/// places it, together with its sidecar files, plus mirrored folders and an
/// optional writable Save folder. Building the tree does no hashing, so reshaping
/// what is exposed is a pure tree rewrite.
/// </summary>
public sealed class VirtualNamespace
{
    public VirtualNode Root { get; }

    /// <summary>How many files were added to the tree, sidecars and mirrored files included.</summary>
    public int FileCount { get; private set; }

    private VirtualNamespace(VirtualNode root) => Root = root;

    private static readonly string[] SidecarSuffixes =
    [
        ".civitai.info",
        ".preview.jpeg", ".preview.jpg", ".preview.png", ".preview.webp",
        ".json",
    ];

    public static VirtualNamespace Build(DranoViaConfig config, Catalog catalog)
    {
        VirtualNode root = VirtualNode.Directory("");
        VirtualNamespace ns = new(root);

        foreach ((string destination, string source) in new ModelPlacements(config).Build(catalog))
        {
            if (catalog.Entries.TryGetValue(source, out CatalogEntry? entry))
            {
                ns.AddFile(destination, source, entry.Size, new DateTime(entry.MTimeTicks, DateTimeKind.Utc), entry.Info.Kind, entry.Info.Family);
                ns.AddSidecars(destination, source);
            }
        }

        // A whole-directory mapping becomes a tree that reads through to the real
        // directory.
        foreach ((string destination, string sourceDir) in new ModelPlacements(config).BuildFolders(catalog))
        {
            ns.AddTree(destination, sourceDir);
        }

        // Save is a place, not something the catalog filed anything into: there is
        // no source for it to mirror. Writes under it go to the inbox directory.
        if (config.HasSaveRoot)
        {
            Directory.CreateDirectory(config.InboxDir);
            root.Children!["Save"] = VirtualNode.Directory("Save", writableRealDir: config.InboxDir);
        }

        return ns;
    }

    /// <summary>
    /// Removes every file entry, at any depth, whose source is the given path.
    /// </summary>
    public void RemoveBySource(string sourcePath)
    {
        void Prune(VirtualNode node, string target)
        {
            if (node.Children is null)
            {
                return;
            }

            foreach ((string name, VirtualNode child) in node.Children.ToList())
            {
                if (child.IsDirectory)
                {
                    Prune(child, target);
                }
                else if (string.Equals(child.SourcePath, target, StringComparison.OrdinalIgnoreCase))
                {
                    node.Children.Remove(name);
                }
            }
        }

        Prune(Root, sourcePath);
    }

    private void AddTree(string relativeDir, string sourceDir)
    {
        if (!Directory.Exists(sourceDir))
        {
            return;
        }

        try
        {
            // An unreadable subfolder is skipped rather than ending the walk.
            EnumerationOptions options = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
            foreach (string file in Directory.EnumerateFiles(sourceDir, "*", options))
            {
                string relative = Path.GetRelativePath(sourceDir, file);
                FileInfo info = new(file);
                AddFile(Path.Combine(relativeDir, relative), file, info.Length, info.LastWriteTimeUtc);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void AddSidecars(string relativePath, string sourcePath)
    {
        string? dir = Path.GetDirectoryName(sourcePath);
        if (dir is null)
        {
            return;
        }

        string stem = Path.GetFileNameWithoutExtension(sourcePath);
        string relDir = Path.GetDirectoryName(relativePath) ?? "";
        string relStem = Path.GetFileNameWithoutExtension(relativePath);

        foreach (string suffix in SidecarSuffixes)
        {
            string sidecar = Path.Combine(dir, stem + suffix);
            if (File.Exists(sidecar))
            {
                FileInfo info = new(sidecar);
                AddFile(Path.Combine(relDir, relStem + suffix), sidecar, info.Length, info.LastWriteTimeUtc);
            }
        }
    }

    private void AddFile(string relativePath, string sourcePath, long size, DateTime writeTimeUtc,
        ModelKind kind = ModelKind.Unknown, string family = Families.Unknown)
    {
        string[] parts = relativePath.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        VirtualNode node = Root;

        for (int i = 0; i < parts.Length - 1; i++)
        {
            if (!node.Children!.TryGetValue(parts[i], out VirtualNode? child) || !child.IsDirectory)
            {
                child = VirtualNode.Directory(parts[i]);
                node.Children[parts[i]] = child;
            }
            node = child;
        }

        string name = parts[^1];
        node.Children![name] = new VirtualNode
        {
            Name = name,
            SourcePath = sourcePath,
            Size = size,
            WriteTimeUtc = writeTimeUtc,
            Kind = kind,
            Family = family,
        };
        FileCount++;
    }

    public VirtualNode? Find(string path)
    {
        VirtualNode node = Root;

        foreach (string part in path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (node.Children is null || !node.Children.TryGetValue(part, out VirtualNode? child))
            {
                return null;
            }
            node = child;
        }

        return node;
    }

    /// <summary>
    /// Resolves a virtual path to the writable directory path.
    /// Returns null if the path is under an unmapped area.
    /// </summary>
    public string? ResolveWritable(string path)
    {
        string[] parts = path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return null;
        }

        VirtualNode node = Root;
        for (int i = 0; i < parts.Length; i++)
        {
            if (node.Children is null || !node.Children.TryGetValue(parts[i], out VirtualNode? child))
            {
                // The nearest writable ancestor, joined with whatever followed.
                if (node.WritableRealDir is null)
                {
                    return null;
                }
                return Path.Combine(node.WritableRealDir,
                    string.Join('\\', parts.Skip(i)));
            }
            node = child;
        }
        return node.WritableRealDir;
    }
}
