/*
 * Maps the argument list to one Commands method, whose integer result becomes the process exit
 * code.
 */
using System.Threading.Tasks;
using DranoVia.Cli;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Arms are tried top to bottom, so the first matching shape wins.
        return args switch
        {
            _ when args.Length > 0 && args[0] == "init" => Commands.Init(args[1..]),
            ["scan"] => Commands.Scan(),
            ["enrich"] => await Commands.Enrich(int.MaxValue),
            ["enrich", "--limit", var limitArg] when int.TryParse(limitArg, out var lim)
                => await Commands.Enrich(lim),
            ["enrich", .. var files] when files.Length > 0
                => await Commands.EnrichFiles(files),
            ["status"] => Commands.Status(),
            ["inspect", var file] => Commands.Inspect(file),
            ["audit"] => Commands.Audit(),
            ["route"] => Commands.Route(),
            ["unlock", var key] => Commands.Unlock(key),
            ["license-keygen"] => Commands.LicenseKeygen(),
            ["license-sign", var lfile] => Commands.LicenseSign(lfile),
            ["license-check", var cfile] => Commands.LicenseCheck(cfile),
            ["dedupe"] => Commands.Dedupe(apply: false),
            ["dedupe", "--apply"] => Commands.Dedupe(apply: true),
            ["wire"] => Commands.Wire(null),
            ["wire", var target] => Commands.Wire(target),
            ["pull", var url] => await Commands.Pull(url),
            _ => Commands.Usage(),
        };
    }
}
