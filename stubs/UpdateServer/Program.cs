// Stand-in for the launcher's update server, which can't be had here.
// UpdateServer <port> <folder> <game folder> <version>: packs the game folder into
// <folder>/windows/build-<version>.zip under one top-level folder, writes windows/latest.json for
// it, then serves <folder> on http://127.0.0.1:<port>/ until stopped.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

var (port, folder, game, version) = (args[0], args[1], args[2], args[3]);
var file = "windows/build-" + version + ".zip";
var zip = Path.Combine(folder, file);
Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
File.Delete(zip);
ZipFile.CreateFromDirectory(game, zip, CompressionLevel.Optimal, includeBaseDirectory: true);
var bytes = File.ReadAllBytes(zip);
File.WriteAllText(Path.Combine(folder, "windows", "latest.json"), JsonSerializer.Serialize(new
{
    version, file, sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), size = bytes.Length
}));
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
listener.Start();
Console.WriteLine("Serving " + folder + " on http://127.0.0.1:" + port + "/");
while (true)
{
    var context = await listener.GetContextAsync();
    var path = Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/'));
    if (File.Exists(path)) await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(path));
    else context.Response.StatusCode = 404;
    context.Response.Close();
}
