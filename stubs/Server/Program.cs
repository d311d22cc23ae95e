// Stand-in for the Objective document server that the connector talks to. It serves, over HTTPS on
// loopback with a self-signed certificate made at start, the calls of the client stand-in
// (stubs/ObjectiveEcmApi) from a data folder: users for Basic sign-in, object types, catalogues
// and their fields, search operators per field type, and documents with content and catalogue
// values. Catalogue updates are kept in memory for as long as it runs.
// Settings: Port (default 8443) and DataFolder (default the data folder beside the program),
// e.g. dotnet ObjectiveServer.dll --Port 8443 --DataFolder ./data
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
int port = builder.Configuration.GetValue("Port", 8443);
string data_folder = builder.Configuration.GetValue("DataFolder", Path.Combine(AppContext.BaseDirectory, "data"));

using var rsa = RSA.Create(2048);
var certificate_request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var certificate = certificate_request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
certificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(data_folder, "objective.json")));
var app = builder.Build();
var state_lock = new object();

JsonArray List(string name) => data[name].AsArray();
JsonNode Find(string list, string id) => List(list).FirstOrDefault(n => (string)n["id"] == id);
IEnumerable<JsonNode> Fields() => List("catalogues").SelectMany(c => c["fields"].AsArray());

// Basic sign-in against the users list; anything else gets a Basic challenge.
app.Use(async (context, next) =>
{
    string header = context.Request.Headers.Authorization;
    string[] credentials = header?.StartsWith("Basic ") == true
        ? Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2) : null;
    if (credentials == null || !List("users").Any(u => (string)u["name"] == credentials[0] && (string)u["password"] == credentials[1]))
    {
        context.Response.StatusCode = 401;
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"Objective\"";
        return;
    }
    await next();
});

string ContentPath(JsonNode document) => Path.Combine(data_folder, "content", (string)document["content"] ?? "");

JsonArray CatalogueValues(JsonNode document) => new JsonArray(document["values"].AsObject().Select(catalogue => (JsonNode)new JsonObject
{
    ["catalogue"] = new JsonObject { ["id"] = catalogue.Key, ["name"] = Find("catalogues", catalogue.Key)["name"]?.DeepClone() },
    ["fieldValues"] = new JsonArray(catalogue.Value.AsObject().Select(field => (JsonNode)new JsonObject
    {
        ["field"] = new JsonObject { ["id"] = field.Key, ["name"] = Fields().First(f => (string)f["id"] == field.Key)["name"]?.DeepClone() },
        ["values"] = new JsonArray(field.Value.AsArray().Select(v => (JsonNode)new JsonObject { ["type"] = "value", ["value"] = v?.DeepClone() }).ToArray())
    }).ToArray())
}).ToArray());

JsonObject DocumentView(JsonNode document)
{
    var version = document["version"].DeepClone().AsObject();
    var content = new FileInfo(ContentPath(document));
    version["fileSize"] = content.Exists ? content.Length : 0;
    return new JsonObject { ["id"] = document["id"]?.DeepClone(), ["name"] = document["name"]?.DeepClone(), ["latestOpenableVersion"] = version, ["fields"] = CatalogueValues(document) };
}

// A type includes itself and every type derived from it.
bool IsOfType(string type_id, string wanted_id) =>
    type_id != null && (type_id == wanted_id || IsOfType((string)Find("types", type_id)?["parentId"], wanted_id));

IEnumerable<string> FieldValuesOf(JsonNode document, string field_id) =>
    document["values"].AsObject().SelectMany(c => c.Value[field_id]?.AsArray().Select(v => (string)v) ?? []);

bool Compare(string operator_id, string value, string wanted)
{
    DateTime Date(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture);
    return operator_id switch
    {
        "text-eq" => string.Equals(value, wanted, StringComparison.OrdinalIgnoreCase),
        "text-like" => value.Contains(wanted, StringComparison.OrdinalIgnoreCase),
        "date-eq" => Date(value).Date == Date(wanted).Date,
        "date-gt" => Date(value) > Date(wanted),
        "date-lt" => Date(value) < Date(wanted),
        _ => throw new BadHttpRequestException("Unknown operator " + operator_id)
    };
}

bool Matches(JsonNode expression, JsonNode document)
{
    if (expression["expressions"] is JsonArray members)
        return (string)expression["conjunction"] == "or" ? members.Any(m => Matches(m, document)) : members.All(m => Matches(m, document));
    if (expression["expression"] is JsonNode inner)
        return Matches(inner, document);
    return FieldValuesOf(document, (string)expression["field"]["id"])
        .Any(v => Compare((string)expression["operator"]["id"], v, (string)expression["value"]["value"]));
}

app.MapGet("/catalogues/{id}", (string id) => Find("catalogues", id) is JsonNode c
    ? Results.Json(new JsonObject { ["id"] = id, ["name"] = c["name"]?.DeepClone() }) : Results.NotFound());

app.MapGet("/documents/{id}", (string id) =>
{
    lock (state_lock) return Find("documents", id) is JsonNode d ? Results.Json(DocumentView(d)) : Results.NotFound();
});

app.MapGet("/documents/{id}/content", (string id) =>
    Find("documents", id) is JsonNode d && File.Exists(ContentPath(d)) ? Results.File(ContentPath(d)) : Results.NotFound());

app.MapGet("/documents/{id}/catalogues", (string id) =>
{
    lock (state_lock) return Find("documents", id) is JsonNode d ? Results.Json(CatalogueValues(d)) : Results.NotFound();
});

app.MapPut("/documents/{id}/catalogues", async (string id, HttpRequest request) =>
{
    var updates = (await JsonNode.ParseAsync(request.Body)).AsArray();
    lock (state_lock)
    {
        var values = Find("documents", id)?["values"].AsObject();
        if (values == null) return Results.NotFound();
        foreach (var catalogue in updates)
            foreach (var field in catalogue["fields"].AsArray())
            {
                if (values[(string)catalogue["id"]]?[(string)field["id"]] == null)
                    return Results.BadRequest($"No field {field["id"]} in catalogue {catalogue["id"]}");
                values[(string)catalogue["id"]][(string)field["id"]] = new JsonArray(field["values"].AsArray().Select(v => v["value"]?.DeepClone()).ToArray());
            }
        return Results.NoContent();
    }
});

app.MapGet("/types", (string category, bool rootTypesOnly, int startIndex, int endIndex) =>
    Results.Json(List("types")
        .Where(t => (category == null || category.Split(',').Contains((string)t["category"])) && (!rootTypesOnly || t["parentId"] == null))
        .Skip(startIndex).Take(endIndex - startIndex + 1).Select(t => t.DeepClone()).ToList()));

app.MapGet("/fields", (string name, bool searchable) =>
    Results.Json(Fields()
        .Where(f => (name == null || ((string)f["name"]).Contains(name, StringComparison.OrdinalIgnoreCase)) && (!searchable || (bool)f["searchable"]))
        .Select(f => new JsonObject { ["id"] = f["id"]?.DeepClone(), ["name"] = f["name"]?.DeepClone(), ["definition"] = new JsonObject { ["id"] = f["fieldType"]?.DeepClone() } })
        .ToList()));

app.MapGet("/operators", (string typeId) => Results.Json(data["operators"][typeId ?? ""]?.DeepClone() ?? new JsonArray()));

app.MapPost("/search", async (HttpRequest http_request) =>
{
    var request = await JsonNode.ParseAsync(http_request.Body);
    string text = (string)request["search"];
    var types = request["definitions"]?.AsArray().Select(d => (string)d["id"]).ToList();
    var filter = (bool?)request["searchMetadata"] == true ? request["filter"]?["expression"] : null;
    int max_results = (int?)request["maxResults"] ?? 0;

    bool TextMatches(JsonNode d) => string.IsNullOrEmpty(text)
        || ((string)d["name"]).Contains(text, StringComparison.OrdinalIgnoreCase)
        || ((bool?)request["searchContent"] == true && File.Exists(ContentPath(d)) && File.ReadAllText(ContentPath(d)).Contains(text, StringComparison.OrdinalIgnoreCase));

    lock (state_lock)
    {
        var hits = List("documents")
            .Where(d => types == null || types.Count == 0 || types.Any(t => IsOfType((string)d["typeId"], t)))
            .Where(d => (string)request["conjunction"] == "or" && filter != null && !string.IsNullOrEmpty(text)
                ? TextMatches(d) || Matches(filter, d)
                : TextMatches(d) && (filter == null || Matches(filter, d)))
            .OrderBy(d => (string)d["id"], StringComparer.Ordinal)
            .Take(max_results > 0 ? max_results : int.MaxValue)
            .Select(d => (JsonNode)new JsonObject { ["result"] = DocumentView(d) });
        return Results.Json(new JsonObject { ["hits"] = new JsonArray(hits.ToArray()) });
    }
});

app.Run();
