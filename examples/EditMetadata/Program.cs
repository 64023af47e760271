// Sets a model's title (and tags) inside its safetensors header with MetadataEditor, printing the
// editable fields before and after.
// Run: dotnet run --project examples/EditMetadata -- <file.safetensors> <title> [tags]
using DranoVia.Core;

if (args.Length is < 2 or > 3)
{
    Console.WriteLine("Usage: EditMetadata <file.safetensors> <title> [tags]");
    return 1;
}

Print("Before", args[0]);
var changes = new Dictionary<string, string> { [MetadataEditor.KeyTitle] = args[1] };
if (args.Length == 3) changes[MetadataEditor.KeyTags] = args[2];
MetadataEditor.Apply(args[0], changes);
Print("After", args[0]);
return 0;

static void Print(string heading, string file)
{
    Console.WriteLine(heading + ":");
    foreach (var (key, value) in MetadataEditor.ReadEditable(SafetensorsHeader.Parse(file)))
        Console.WriteLine($"  {key} = {value ?? "(none)"}");
}
