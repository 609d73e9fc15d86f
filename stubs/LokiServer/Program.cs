// Stand-in for a Loki server, which no registry here serves: takes POSTs to /loki/api/v1/push,
// prints each entry as its stream's labels and its line, and answers 204.
using System;
using System.Net;
using System.Text.Json;

var listener = new HttpListener();
listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:3100/");
listener.Start();
while (true)
{
    var context = listener.GetContext();
    context.Response.StatusCode = 404;
    if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/loki/api/v1/push")
    {
        using var push = JsonDocument.Parse(context.Request.InputStream);
        foreach (var stream in push.RootElement.GetProperty("streams").EnumerateArray())
        {
            foreach (var value in stream.GetProperty("values").EnumerateArray())
            {
                Console.WriteLine($"{stream.GetProperty("stream")} {value[1]}");
            }
        }
        context.Response.StatusCode = 204;
    }
    context.Response.Close();
}
