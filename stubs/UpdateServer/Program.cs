// Stand-in for the update server, which cannot be had here. It serves releases from the folder
// given as the first argument, laid out as <folder>/<product id>/<version>/<name>.zip, on
// 127.0.0.1:8040 (or the port given as the second argument), also under the update server's name,
// which a line in /etc/hosts points at 127.0.0.1.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var folder = Path.GetFullPath(args[0]);
var listener = new HttpListener();
var port = args.Length > 1 ? args[1] : "8040";
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Prefixes.Add($"http://server-api.updates.example:{port}/");
listener.Start();
Console.WriteLine("Update server stand-in serves " + folder);
while (true)
{
    var context = listener.GetContext();
    var path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
    var response = context.Response;
    try
    {
        if (path.Length == 2 && path[0] == "product" && path[1] == "getLastVersion")
        {
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            var productDir = Path.Combine(folder, JsonNode.Parse(body)["product_id"].ToString());
            var newest = Directory.Exists(productDir)
                ? Directory.GetDirectories(productDir).Select(Path.GetFileName).OrderBy(v => Version.Parse(v)).LastOrDefault()
                : null;
            var answer = new JsonObject { ["version"] = newest ?? "", ["SymbCode"] = newest == null ? "PRODUCT_NOT_FOUND" : "OK" };
            var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
        }
        else if (path.Length == 4 && path[0] == "product" && path[1] == "get")
        {
            var archive = Directory.GetFiles(Path.Combine(folder, path[2], path[3]), "*.zip").First();
            response.AddHeader("Content-Disposition", "attachment; filename=" + Path.GetFileName(archive));
            response.ContentType = "application/zip";
            var bytes = File.ReadAllBytes(archive);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
        }
        else
            response.StatusCode = 404;
    }
    catch (Exception e)
    {
        Console.WriteLine(e.Message);
        response.StatusCode = 404;
    }
    response.Close();
}
