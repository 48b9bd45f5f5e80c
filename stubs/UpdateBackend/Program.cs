// Stand-in for the update server, which cannot be had here: it serves one portable build as
// /desktop/latest.json and /desktop/package.zip on 127.0.0.1, for DesktopUpdater to check and
// download. Usage: dotnet run --project stubs/UpdateBackend -- <folder> <version> <port>
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: UpdateBackend <folder> <version> <port>");
    return 2;
}

var package = Path.Combine(Path.GetTempPath(), $"majestic-update-{Guid.NewGuid():N}.zip");
ZipFile.CreateFromDirectory(args[0], package);
var zip = File.ReadAllBytes(package);
File.Delete(package);
var latest = JsonSerializer.SerializeToUtf8Bytes(new
{
    version = args[1],
    url = "package.zip",
    sha256 = Convert.ToHexString(SHA256.HashData(zip))
});

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[2]}/");
listener.Start();
Console.WriteLine($"Serving {args[1]} on http://127.0.0.1:{args[2]}/desktop/latest.json");
while (true)
{
    var context = await listener.GetContextAsync();
    var body = context.Request.Url?.AbsolutePath switch
    {
        "/desktop/latest.json" => latest,
        "/desktop/package.zip" => zip,
        _ => null
    };
    context.Response.StatusCode = body == null ? 404 : 200;
    if (body != null) await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}
