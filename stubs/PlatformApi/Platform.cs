// Part of the stand-in for the maker's platform (see Program.cs): sign-in, the sync groups, pictures, customers and shifts.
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
                    ["id"] = NextId(customers),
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
        app.MapPost("/shifts/open", (JsonObject body, HttpRequest request) =>
        {
            if (Caller(request) is not { } user) return Error(401, "Sign in again.");
            lock (gate)
            {
                // A user has one open shift on the platform: a second opening names the first.
                var open = Rows(data, "shifts").FirstOrDefault(s =>
                    (long)s["userId"]! == (long)user["id"]! && (string?)s["status"] == "open");
                if (open is not null) return Results.Json(new JsonObject { ["id"] = (long)open["id"]!, ["adopted"] = true });
                var shifts = data["shifts"]!.AsArray();
                var shift = new JsonObject
                {
                    ["id"] = NextId(shifts),
                    ["userId"] = (long)user["id"]!,
                    ["branchId"] = body["branchId"]?.DeepClone(),
                    ["status"] = "open",
                    ["openedAt"] = DateTime.UtcNow.ToString("O"),
                    ["startAmount"] = body["startAmount"]?.DeepClone(),
                };
                shifts.Add(shift);
                return Results.Json(new JsonObject { ["id"] = (long)shift["id"]!, ["adopted"] = false }, statusCode: 201);
            }
        });

        app.MapPost("/shifts/close", (JsonObject body, HttpRequest request) =>
        {
            if (Caller(request) is not { } user) return Error(401, "Sign in again.");
            lock (gate)
            {
                var shifts = data["shifts"]!.AsArray();
                JsonObject? shift;
                if (body["id"] is JsonValue id)
                {
                    // A shift opened online is closed where it stands.
                    shift = Rows(data, "shifts").FirstOrDefault(s =>
                        (long)s["id"]! == (long)id && (long)s["userId"]! == (long)user["id"]!);
                    if (shift is null) return Error(404, "No such shift.");
                    if ((string?)shift["status"] == "closed") return Error(409, "This shift is already closed.");
                }
                else
                {
                    // A shift opened offline is recorded when it arrives closed.
                    shift = new JsonObject { ["id"] = NextId(shifts), ["userId"] = (long)user["id"]! };
                    shifts.Add(shift);
                }
                foreach (var (key, value) in body.Where(p => p.Key != "id").ToList()) shift[key] = value?.DeepClone();
                shift["status"] = "closed";
                return Results.Json(new JsonObject { ["id"] = (long)shift["id"]!, ["adopted"] = false });
            }
        });
        Invoices.Map(app, data, gate, Caller);
        Promotions.Map(app, data, gate, Caller);
        return app;
    }

    internal static long NextId(JsonArray rows) => rows.Count == 0 ? 1 : rows.Max(r => (long)r!["id"]!) + 1;

    internal static IEnumerable<JsonObject> Rows(JsonObject data, string table) =>
        data[table]!.AsArray().Select(row => row!.AsObject());

    /// <summary>A copy of the rows as an array for an answer.</summary>
    internal static JsonArray Of(IEnumerable<JsonNode> rows) => new(rows.Select(r => r.DeepClone()).ToArray());

    internal static JsonObject Pick(JsonObject row, params string[] keys) =>
        new(keys.Select(k => KeyValuePair.Create(k, row[k]?.DeepClone())));

    internal static IResult Error(int status, string message) =>
        Results.Json(new JsonObject { ["error"] = message }, statusCode: status);
}
