using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;

// The tests share one process-wide app-data folder (XDG_DATA_HOME) and the console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DranoVia.Tests;

/// <summary>A temp folder that is also the app-data folder, with writers for small model files.</summary>
public sealed class Sandbox : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("dranovia-").FullName;

    private readonly string _workingDirectory = Environment.CurrentDirectory;

    public Sandbox() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));

    /// <summary>A path under the sandbox, its folder made.</summary>
    public string At(string relative)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = _workingDirectory;
        Directory.Delete(Root, recursive: true);
    }

    /// <summary>A kohya Flux LoRA; <paramref name="rank"/> changes its size.</summary>
    public string Lora(string relative, int rank = 4) => Safetensors(relative, new()
    {
        ["lora_unet_double_blocks_0_img_attn_qkv.lora_down.weight"] = [rank, 64],
        ["lora_unet_double_blocks_0_img_attn_qkv.lora_up.weight"] = [192, rank],
    }, new() { ["ss_base_model_version"] = "flux1" });

    public string Safetensors(string relative, Dictionary<string, long[]> tensors, Dictionary<string, string>? metadata = null)
    {
        var header = new Dictionary<string, object>();
        long offset = 0;
        foreach (var (name, shape) in tensors)
        {
            var size = shape.Aggregate(2L, (a, b) => a * b);
            header[name] = new { dtype = "F16", shape, data_offsets = new[] { offset, offset + size } };
            offset += size;
        }
        if (metadata is not null) header["__metadata__"] = metadata;
        var json = JsonSerializer.SerializeToUtf8Bytes(header);
        var path = At(relative);
        using var file = new BinaryWriter(File.Create(path));
        file.Write((ulong)json.Length);
        file.Write(json);
        // Tensor data counts up, so no two tensors hold the same bytes.
        for (long i = 0; i < offset; i++) file.Write((byte)i);
        return path;
    }

    /// <summary>A GGUF v3 file: string, number and array metadata, then the tensors (shapes in PyTorch order).</summary>
    public string Gguf(string relative, string architecture, Dictionary<string, long[]> tensors)
    {
        var path = At(relative);
        using var file = new BinaryWriter(File.Create(path));
        void Text(string s) { var b = Encoding.UTF8.GetBytes(s); file.Write((long)b.Length); file.Write(b); }
        file.Write("GGUF"u8.ToArray());
        file.Write(3u);
        file.Write((long)tensors.Count);
        file.Write(4L);
        Text("general.architecture"); file.Write(8u); Text(architecture);
        Text("general.name"); file.Write(8u); Text("Test Model");
        Text("general.alignment"); file.Write(4u); file.Write(32u);
        Text("tokenizer.ggml.tokens"); file.Write(9u); file.Write(8u); file.Write(3L);
        Text("a"); Text("bb"); Text("ccc");
        foreach (var (name, shape) in tensors)
        {
            Text(name);
            file.Write((uint)shape.Length);
            foreach (var dim in shape.Reverse()) file.Write(dim);
            file.Write(12u);   // Q4_K
            file.Write(0UL);
        }
        return path;
    }

    /// <summary>A legacy torch save: a bare pickle pushing the given keys.</summary>
    public string Torch(string relative, params string[] keys)
    {
        var path = At(relative);
        using var file = new BinaryWriter(File.Create(path));
        file.Write(new byte[] { 0x80, 0x02, (byte)'}', (byte)'(' });
        foreach (var key in keys)
        {
            file.Write((byte)'X');
            file.Write(Encoding.UTF8.GetByteCount(key));
            file.Write(Encoding.UTF8.GetBytes(key));
        }
        file.Write(new byte[] { (byte)'u', (byte)'.' });
        return path;
    }

    /// <summary>Writes a config with these sources (and save and trash folders, when given).</summary>
    public DranoViaConfig Config(string[] sources, string? save = null, string? trash = null)
    {
        var config = new DranoViaConfig { SaveRoot = save, TrashDir = trash };
        config.SourceRoots.AddRange(sources);
        config.Save();
        return config;
    }

    /// <summary>Runs the tv program's Main as the command line would, with its output.</summary>
    public static (int Code, string Output) Tv(params string[] args)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            var code = (int)Assembly.Load("tv").EntryPoint!.Invoke(null, [args])!;
            return (code, output.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
