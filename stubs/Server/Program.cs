// Stand-in for the QIMobile forms server: stores and filters forms, no business rules.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var data = builder.Configuration["data"] ?? throw new ArgumentException("--data DIR is required");
var pageSize = int.Parse(builder.Configuration["page-size"] ?? "50");
var start = builder.Configuration["start"] ?? "start";
var tickets = new HashSet<string>();
var app = builder.Build();

app.MapMethods("/", new[] { "GET", "POST" }, async (HttpRequest req) =>
{
    var q = req.Query;
    if (q.ContainsKey("login"))
    {
        var ticket = Guid.NewGuid().ToString();
        lock (tickets)
        {
            tickets.Add(ticket);
        }
        return Results.Json(new JsonObject { ["Ticket"] = ticket, ["StartPFPFID"] = start });
    }
    lock (tickets)
    {
        if (!tickets.Contains(q["cid"].ToString()))
        {
            return Results.StatusCode(403);
        }
    }
    var id = q["id"].ToString();
    var ms = new MemoryStream();
    await req.Body.CopyToAsync(ms);
    var body = ms.ToArray();
    if (q.ContainsKey("form"))
    {
        var pfpfid = q["form"].ToString();
        var path = Path.Combine(data, "saved", $"{pfpfid}_{id}.json");
        if (!File.Exists(path))
        {
            path = Path.Combine(data, "forms", $"{pfpfid}.json");
        }
        if (!File.Exists(path))
        {
            return Results.NotFound();
        }
        var form = JsonNode.Parse(File.ReadAllText(path));
        foreach (var ds in form["DataModule"]?["Datasets"]?.AsArray() ?? new JsonArray())
        {
            var text = q["filter." + ds["DSPFID"]?.ToString()].ToString();
            var records = (ds["Records"]?.AsArray() ?? new JsonArray()).Where(r => text == "" ||
                (r["FieldValues"]?.AsArray() ?? new JsonArray()).Any(f =>
                    f["Value"]?.ToString().Contains(text, StringComparison.OrdinalIgnoreCase) == true)).ToList();
            ds["RecordCount"] = records.Count;
            ds["Records"] = new JsonArray(records.Take(pageSize).Select(r => r.DeepClone()).ToArray());
        }
        return Results.Text(form.ToJsonString(), "application/json");
    }
    if (q.ContainsKey("save"))
    {
        Directory.CreateDirectory(Path.Combine(data, "saved"));
        File.WriteAllBytes(Path.Combine(data, "saved", $"{q["save"]}_{id}.json"), body);
        return Results.Ok();
    }
    if (q.ContainsKey("process"))
    {
        return Results.Bytes(body, "application/json");
    }
    if (q.ContainsKey("attachment"))
    {
        Directory.CreateDirectory(Path.Combine(data, "attachments"));
        File.WriteAllBytes(Path.Combine(data, "attachments", Path.GetFileName(q["attachment"].ToString())), body);
        return Results.Ok();
    }
    if (q.ContainsKey("file"))
    {
        var name = Path.GetFileName(q["file"].ToString());
        var path = Path.Combine(data, "files", name);
        if (!File.Exists(path))
        {
            return Results.NotFound();
        }
        if (!new FileExtensionContentTypeProvider().TryGetContentType(name, out var type))
        {
            type = "application/octet-stream";
        }
        return Results.File(File.ReadAllBytes(path), type, name);
    }
    return Results.BadRequest();
});

app.Run();
