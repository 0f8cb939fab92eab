// Stand-in for the game site's /desktop/ folder (the real site can't be had here): serves
// latest.json and one game package on http://127.0.0.1:<port>/ so the setup's download
// variant can run against it with --url=.
// Usage: dotnet run --project stubs/GameSite -- <package.zip> <version> [port]
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: GameSite <package.zip> <version> [port]");
    return 2;
}
var package = File.ReadAllBytes(args[0]);
var name = Path.GetFileName(args[0]);
var packagePath = "/desktop/" + Uri.EscapeDataString(name);
var port = args.Length > 2 ? int.Parse(args[2]) : 8765;
var latest = JsonSerializer.SerializeToUtf8Bytes(new
{
    version = args[1],
    app = new { url = packagePath, sha256 = Convert.ToHexString(SHA256.HashData(package)), size = package.LongLength },
});

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"serving {name} ({args[1]}) on http://127.0.0.1:{port}/");
while (true)
{
    var ctx = await listener.GetContextAsync();
    var body = ctx.Request.Url!.AbsolutePath switch
    {
        "/desktop/latest.json" => latest,
        var p when p == packagePath => package,
        _ => null,
    };
    Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath} {(body is null ? 404 : 200)}");
    ctx.Response.StatusCode = body is null ? 404 : 200;
    body ??= Encoding.UTF8.GetBytes("not found");
    ctx.Response.ContentLength64 = body.Length;
    await ctx.Response.OutputStream.WriteAsync(body);
    ctx.Response.Close();
}
