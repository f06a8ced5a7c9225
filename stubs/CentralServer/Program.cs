// Stand-in for the central server that receives the agent's uploads, which cannot be had here.
// Listens on 127.0.0.1 at the port given first, stores each body POSTed to /braritia/uploadData
// as a file in the folder given second, and answers 200.
using System;
using System.IO;
using System.Net;

var folder = Directory.CreateDirectory(args[1]).FullName;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
listener.Start();
Console.WriteLine("Central server stand-in stores uploads in " + folder);
while (true)
{
    var context = listener.GetContext();
    if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/braritia/uploadData")
        using (var file = File.Create(Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff") + ".json")))
            context.Request.InputStream.CopyTo(file);
    else
        context.Response.StatusCode = 404;
    context.Response.Close();
}
