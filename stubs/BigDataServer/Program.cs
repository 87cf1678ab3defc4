// Stand-in for the BigData REST server, which can't be reached here; it is not the real server.
// It serves what BigDataClient uses: POST /password issues a password for an app, POST
// /datapipeline opens an upload address for a password, and PUT /upload/<id> stores the body as
// FOLDER/<appId>/<id>.mp, answering 201 Created. Usage: BigDataServer PORT FOLDER (listens on http://127.0.0.1:PORT/).
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;

// Handles one request at a time in an endless loop, with two in-memory maps: password to app id,
// and upload id to app id. An upload id is removed when its PUT arrives, so it takes a single
// body; a missing field gives 400, an unknown password 403, anything else 404.
var port = args[0];
var folder = args[1];
var passwordApps = new ConcurrentDictionary<string, string>();
var uploadApps = new ConcurrentDictionary<string, string>();

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"BigData stand-in server listening on http://127.0.0.1:{port}/, storing uploads in {folder}");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var response = context.Response;
    var path = request.Url.AbsolutePath;
    string answer = null;
    response.StatusCode = 200;

    if (request.HttpMethod == "POST" && (path == "/password" || path == "/datapipeline"))
    {
        var field = path == "/password" ? "app_id" : "password";
        string value = null;
        try
        {
            using var body = JsonDocument.Parse(request.InputStream);
            if (body.RootElement.TryGetProperty(field, out var element) && element.ValueKind == JsonValueKind.String)
            {
                value = element.GetString();
            }
        }
        catch (JsonException)
        {
        }

        if (string.IsNullOrEmpty(value))
        {
            response.StatusCode = 400;
        }
        else if (path == "/password")
        {
            var password = Guid.NewGuid().ToString("N");
            passwordApps[password] = value;
            answer = JsonSerializer.Serialize(password);
        }
        else if (passwordApps.TryGetValue(value, out var appId))
        {
            var id = Guid.NewGuid().ToString("N");
            uploadApps[id] = appId;
            answer = JsonSerializer.Serialize($"http://127.0.0.1:{port}/upload/{id}");
        }
        else
        {
            response.StatusCode = 403;
        }
    }
    else if (request.HttpMethod == "PUT" && path.StartsWith("/upload/") && uploadApps.TryRemove(path.Substring("/upload/".Length), out var appId))
    {
        var id = path.Substring("/upload/".Length);
        var appFolder = Path.Combine(folder, appId);
        Directory.CreateDirectory(appFolder);
        var file = Path.Combine(appFolder, id + ".mp");
        using (var output = File.Create(file))
        {
            await request.InputStream.CopyToAsync(output);
        }

        response.StatusCode = 201;
        Console.WriteLine($"Stored upload: app {appId}, {new FileInfo(file).Length} bytes, {file}");
    }
    else
    {
        response.StatusCode = 404;
    }

    if (answer != null)
    {
        var bytes = Encoding.UTF8.GetBytes(answer);
        response.ContentType = "application/json";
        await response.OutputStream.WriteAsync(bytes);
    }

    response.Close();
}
