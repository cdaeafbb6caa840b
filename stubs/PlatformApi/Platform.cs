using System.Text.Json.Nodes;

namespace TellaVia.Stubs.PlatformApi;

/// <summary>The stand-in platform; tests start it in-process, `dotnet run` starts it alone.</summary>
public static class Platform
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!.AsObject();
        var gate = new Lock();

        // The user a request's bearer token belongs to.
        JsonObject? Caller(HttpRequest request) => Rows(data, "users").FirstOrDefault(u =>
            request.Headers.Authorization.ToString() == "Bearer " + (string?)u["token"]);

        app.MapPost("/auth/login", (JsonObject body) =>
        {
            var user = Rows(data, "users").FirstOrDefault(u =>
                string.Equals((string?)u["email"], (string?)body["email"], StringComparison.OrdinalIgnoreCase)
                && (string?)u["password"] == (string?)body["password"]);
            return user is null
                ? Error(401, "The e-mail or the password is wrong.")
                : Results.Json(new JsonObject
                {
                    ["token"] = (string?)user["token"],
                    ["user"] = Pick(user, "id", "storeId", "name"),
                    ["branchId"] = (long)user["branchId"]!,
                });
        });

        app.MapGet("/sync/{group:int}", (int group, long branchId, HttpRequest request) =>
        {
            if (Caller(request) is not { } user) return Error(401, "Sign in again.");
            var store = (long)user["storeId"]!;
            lock (gate)
            {
                return group switch
                {
                    1 => Results.Json(new JsonObject
                    {
                        ["store"] = Rows(data, "stores").First(s => (long)s["storeId"]! == store).DeepClone(),
                        ["branches"] = Of(Rows(data, "branches").Where(b => (long)b["storeId"]! == store)),
                        ["users"] = Of(Rows(data, "users").Where(u => (long)u["storeId"]! == store)
                            .Select(u => Pick(u, "id", "storeId", "name"))),
                        ["templates"] = Of(Rows(data, "templates").Where(t => (long)t["storeId"]! == store)),
                        ["printers"] = Of(Rows(data, "printers").Where(p => (long)p["branchId"]! == branchId)),
                        ["kitchen"] = Rows(data, "kitchen").FirstOrDefault(k => (long)k["branchId"]! == branchId)?.DeepClone()
                            ?? new JsonObject { ["enabled"] = false, ["sections"] = new JsonArray() },
                    }),
                    2 => Results.Json(new JsonObject
                    {
                        ["categories"] = Of(Rows(data, "categories").Where(c => (long)c["storeId"]! == store)),
                        ["products"] = Of(Rows(data, "products").Where(p => (long)p["storeId"]! == store)),
                        ["units"] = Of(Rows(data, "units").Where(u => Rows(data, "products")
                            .Any(p => (long)p["id"]! == (long)u["productId"]! && (long)p["storeId"]! == store))),
                    }),
                    3 => Results.Json(new JsonObject
                    {
                        ["customers"] = Of(Rows(data, "customers").Where(c => (long)c["storeId"]! == store)),
                    }),
                    _ => Error(404, "No such sync group."),
                };
            }
        });

        app.MapGet("/images/{file}", (string file) =>
        {
            var path = Path.Combine(AppContext.BaseDirectory, "images", Path.GetFileName(file));
            return File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
        });

        app.MapPost("/customers", (JsonObject body, HttpRequest request) =>
        {
            if (Caller(request) is not { } user) return Error(401, "Sign in again.");
            var name = ((string?)body["name"])?.Trim() ?? "";
            var phone = ((string?)body["phone"])?.Trim() ?? "";
            if (name.Length == 0 || phone.Length == 0) return Error(422, "A customer needs a name and a phone.");
            lock (gate)
            {
                var customers = data["customers"]!.AsArray();
                if (customers.Any(c => (string?)c!["phone"] == phone && (long)c["storeId"]! == (long)user["storeId"]!))
                    return Error(409, "A customer with this phone already exists.");
                var customer = new JsonObject
                {
                    ["id"] = customers.Max(c => (long)c!["id"]!) + 1,
                    ["storeId"] = (long)user["storeId"]!,
                    ["name"] = name,
                    ["phone"] = phone,
                    ["balance"] = 0,
                    ["points"] = 0,
                };
                customers.Add(customer);
                return Results.Json(customer.DeepClone(), statusCode: 201);
            }
        });
        return app;
    }

    internal static IEnumerable<JsonObject> Rows(JsonObject data, string table) =>
        data[table]!.AsArray().Select(row => row!.AsObject());

    /// <summary>A copy of the rows as an array for an answer.</summary>
    internal static JsonArray Of(IEnumerable<JsonNode> rows) => new(rows.Select(r => r.DeepClone()).ToArray());

    internal static JsonObject Pick(JsonObject row, params string[] keys) =>
        new(keys.Select(k => KeyValuePair.Create(k, row[k]?.DeepClone())));

    internal static IResult Error(int status, string message) =>
        Results.Json(new JsonObject { ["error"] = message }, statusCode: status);
}
