// Stand-in for the route gateway and route server the app talks to: POST {gateway}/request
// (GatewayService.GatewayAddress; JSON, or multipart for uploads; bearer token) and
// GET {server}/getstopcompletesignature/{stop_id} (Api.ServerAddress), both served by this one process.
// Not a rebuilt server, but it does the work: it holds the routes of its data file (routes.json),
// applies the app's commands to them, keeps photos, signatures and track points in a data folder,
// and takes up the data file again when it is edited (a route whose content changed gets a new version).
// Start: dotnet run --project stubs/RouteServer -- --urls http://127.0.0.1:5080 [--routes FILE] [--data DIR]
// Data file: {"drivers": [Driver...], "routes": [Route...]} in the app's own field names and numbers (enums as
// numbers, money and miles fixed-point x10000, timestamps in ms); counted totals are computed on load.
// Data folder: photos/, signatures/ and state.json (routes as held now, track points per route).
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5080");

var projectDir = typeof(RouteStore).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
    .FirstOrDefault(a => a.Key == "ProjectDir")?.Value ?? AppContext.BaseDirectory;
var routesPath = Path.GetFullPath(builder.Configuration["routes"] ?? Path.Combine(projectDir, "routes.json"));
var dataDir = Path.GetFullPath(builder.Configuration["data"] ?? Directory.CreateTempSubdirectory("routeserver-").FullName);
var store = new RouteStore(routesPath, dataDir);

var app = builder.Build();
app.MapPost("/request", (RequestDelegate)store.HandleRequest);
app.MapPost("/", (RequestDelegate)store.HandleRequest);
app.MapGet("/getstopcompletesignature/{stopId}", (RequestDelegate)store.GetSignature);
app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"route server on {string.Join(" ", app.Urls)}; data file {routesPath}; data folder {dataDir}"));
app.Run();

class RouteStore
{
    const long NullTs = 999999999999999L;
    const string NullId = "99999999-9999-9999-9999-999999999999";
    const string StartId = "629aba5b-cb36-4492-989a-e49d9b0eb4a3", EndId = "c08f7465-526d-406e-8a4d-86c92faaa621";
    // The app's Command enum in order, for a numeric "Command" field (multipart forms carry one).
    static readonly string[] Commands = { "arriveStop", "cancelStop", "completeStop", "deleteOrderItemPhotos", "endRoute",
        "getRoute", "getRouteForDriver", "getRouteForDriverAsArray", "getRouteVersion", "getSystemSettings", "headToStop",
        "signInDriver", "startRoute", "submitTrackPoints", "postponeStop", "uncancelStop", "updateSiteCustomerLatLng",
        "uploadOrderItemPhoto", "uploadStopCompleteSignature" };
    static readonly string[] RouteStatuses = { "new", "published", "started", "finished" };
    static readonly string[] ItemActions = { "unknown", "deliver", "pickup" };
    static readonly HashSet<string> NotificationAnswers = new() { "arriveStop", "completeStop", "deleteOrderItemPhotos", "endRoute", "headToStop", "startRoute" };
    static readonly HashSet<string> VersionAnswers = new() { "arriveStop", "cancelStop", "completeStop", "deleteOrderItemPhotos", "postponeStop", "startRoute", "uncancelStop" };
    // The fields the driver's requests set; a reload of the data file keeps them unless the file changed them.
    static readonly string[] RouteProgress = { "status", "currentStop_id", "previousStop_id", "actualStartTimestamp",
        "actualDriveHomeStartTimestamp", "actualDriveHomeArrivalTimestamp", "actualDriveHomeDurationMinutes", "currentLat", "currentLng" };
    static readonly string[] StopProgress = { "actualArrivalTimestamp", "actualCompleteTimestamp", "actualDriveStartTimestamp",
        "actualDepartureTimestamp", "actualDriveDurationMinutes", "actualOnSiteMinutes", "cancelReason", "cancelledTimestamp",
        "isCanceled", "isPostponed", "postponeReason", "postponedTimestamp", "paymentAmount", "paymentKind",
        "paymentReferenceNumber", "signatureName", "notes" };
    static readonly string[] ItemProgress = { "isComplete", "photoFile_ids" };

    readonly string _routesPath, _dataDir;
    readonly object _gate = new();
    readonly FileSystemWatcher _watcher;
    JArray _drivers = new();
    List<JObject> _routes = new();
    Dictionary<string, JObject> _fileRoutes = new();                  // each route as last read from the data file
    readonly Dictionary<string, JArray> _trackPoints = new();          // per route id
    readonly Dictionary<string, string> _answered = new();             // requestID -> answer, so a replay is not applied twice
    DateTime _loadedStamp;

    public RouteStore(string routesPath, string dataDir)
    {
        _routesPath = routesPath;
        _dataDir = dataDir;
        Directory.CreateDirectory(Path.Combine(dataDir, "photos"));
        Directory.CreateDirectory(Path.Combine(dataDir, "signatures"));
        Load();
        _watcher = new FileSystemWatcher(Path.GetDirectoryName(routesPath)!, Path.GetFileName(routesPath));
        _watcher.Changed += (_, _) => ReloadSoon();
        _watcher.Created += (_, _) => ReloadSoon();
        _watcher.Renamed += (_, _) => ReloadSoon();
        _watcher.EnableRaisingEvents = true;
    }

    static JToken Parse(string json)
    {
        using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
        return JToken.ReadFrom(reader);
    }

    static IEnumerable<JObject> Stops(JObject route) => (route["stops"] as JArray ?? new JArray()).OfType<JObject>();
    static IEnumerable<JObject> Orders(JObject stop) => (stop["orders"] as JArray ?? new JArray()).OfType<JObject>();
    static IEnumerable<JObject> Items(JObject stop) => Orders(stop).SelectMany(o => (o["orderItems"] as JArray ?? new JArray()).OfType<JObject>());
    static JObject ById(IEnumerable<JObject> list, string id) => list?.FirstOrDefault(o => (string)o["_id"] == id);
    static int EnumValue(JToken t, string[] names) => t == null ? 0 : t.Type == JTokenType.Integer ? (int)t : Array.IndexOf(names, t.ToString());
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    static long Ts(JToken t) { var v = t?.Type == JTokenType.Integer ? (long)t : NullTs; return v == NullTs || v <= 0 ? Now : v; }
    static bool IsSet(JToken t) => t != null && t.Type == JTokenType.Integer && (long)t != NullTs;

    void ReloadSoon() => Task.Delay(300).ContinueWith(_ => { lock (_gate) ReloadIfChanged(); });

    void ReloadIfChanged()
    {
        if (!File.Exists(_routesPath) || File.GetLastWriteTimeUtc(_routesPath) == _loadedStamp) return;
        try { Load(); }
        catch (Exception e)
        {
            _loadedStamp = File.GetLastWriteTimeUtc(_routesPath);
            Console.WriteLine($"data file not taken up, keeping the routes held: {e.Message.Replace("\0", "")}");
        }
    }

    /// <summary>Takes up the data file. A route whose content changed replaces the held one, keeps the driver's
    /// progress on the fields the file did not change, and gets a version above the one served so far.</summary>
    void Load()
    {
        var stamp = File.GetLastWriteTimeUtc(_routesPath);
        var doc = (JObject)Parse(File.ReadAllText(_routesPath));
        var routes = new List<JObject>();
        var fileRoutes = new Dictionary<string, JObject>();
        foreach (var raw in (doc["routes"] as JArray ?? new JArray()).OfType<JObject>())
        {
            var id = (string)raw["_id"];
            fileRoutes[id] = (JObject)raw.DeepClone();
            var held = ById(_routes, id);
            _fileRoutes.TryGetValue(id, out var before);
            if (held != null && JToken.DeepEquals(before, raw)) { routes.Add(held); continue; }
            var route = (JObject)raw.DeepClone();
            if (held != null)
            {
                Carry(held, route, before, RouteProgress);
                foreach (var stop in Stops(route))
                {
                    var sid = (string)stop["_id"];
                    var heldStop = ById(Stops(held), sid);
                    var beforeStop = before == null ? null : ById(Stops(before), sid);
                    Carry(heldStop, stop, beforeStop, StopProgress);
                    foreach (var item in Items(stop))
                    {
                        var iid = (string)item["_id"];
                        Carry(heldStop == null ? null : ById(Items(heldStop), iid), item, beforeStop == null ? null : ById(Items(beforeStop), iid), ItemProgress);
                    }
                }
                if (((long?)route["version"] ?? 0) <= (long)held["version"]) route["version"] = (long)held["version"] + 1;
            }
            Normalize(route);
            routes.Add(route);
        }
        _drivers = doc["drivers"] as JArray ?? new JArray();
        _routes = routes;
        _fileRoutes = fileRoutes;
        _loadedStamp = stamp;
        Console.WriteLine($"data file taken up: {_drivers.Count} drivers, routes {string.Join(", ", routes.Select(r => $"{r["_id"]} v{r["version"]} ({r["driver_id"]})"))}");
        Save();
    }

    static void Carry(JObject held, JObject fresh, JObject before, string[] fields)
    {
        if (held == null) return;
        foreach (var f in fields)
            if (held[f] != null && (before == null || JToken.DeepEquals(before[f], fresh[f])))
                fresh[f] = held[f].DeepClone();
    }

    /// <summary>Links ids downwards and computes the counted totals and COD amounts from the orders.</summary>
    static void Normalize(JObject route)
    {
        route["version"] ??= 1;
        long invoices = 0, deliveries = 0, pickups = 0, stopsWithPickups = 0;
        foreach (var stop in Stops(route))
        {
            stop["route_id"] = route["_id"];
            long cod = 0, stopInvoices = 0, stopDeliveries = 0, stopPickups = 0;
            foreach (var order in Orders(stop))
            {
                order["stop_id"] = stop["_id"];
                cod += (long?)order["codAmount"] ?? 0;
                if (!string.IsNullOrEmpty((string)order["invoiceNumber"])) stopInvoices++;
                foreach (var item in (order["orderItems"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    item["order_id"] = order["_id"];
                    item["photoFile_ids"] ??= new JArray();
                    var action = EnumValue(item["action"], ItemActions);
                    if (action == 1) stopDeliveries++;
                    if (action == 2) stopPickups++;
                }
            }
            stop["totalCODAmount"] = cod;
            stop["totalInvoices"] = stopInvoices;
            stop["totalDeliveries"] = stopDeliveries;
            stop["totalPickups"] = stopPickups;
            invoices += stopInvoices; deliveries += stopDeliveries; pickups += stopPickups;
            if (stopPickups > 0) stopsWithPickups++;
        }
        route["totalInvoices"] = invoices;
        route["totalDeliveries"] = deliveries;
        route["totalPickups"] = pickups;
        route["totalStopsWithPickups"] = stopsWithPickups;
    }

    void Save()
    {
        var state = new JObject
        {
            ["routes"] = new JArray(_routes.Select(r => r.DeepClone())),
            ["trackPoints"] = JObject.FromObject(_trackPoints.ToDictionary(kv => kv.Key, kv => kv.Value.DeepClone())),
        };
        File.WriteAllText(Path.Combine(_dataDir, "state.json"), state.ToString(Formatting.Indented));
    }

    static string ReadDriver(string header, out string why)
    {
        why = "no bearer token";
        if (string.IsNullOrEmpty(header) || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        why = "unreadable token";
        var parts = header[7..].Trim().Split('.');
        if (parts.Length < 2) return null;
        JObject claims;
        try
        {
            var p = parts[1].Replace('-', '+').Replace('_', '/');
            claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(p.PadRight(p.Length + (4 - p.Length % 4) % 4, '='))));
        }
        catch (Exception) { return null; }
        var id = claims["ez.delivery/unified_user_id"]?.ToString();
        if (string.IsNullOrEmpty(id)) { why = "token has no ez.delivery/unified_user_id"; return null; }
        var exp = claims["exp"];
        if (exp != null && (exp.Type != JTokenType.Integer || (long)exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())) { why = "token expired"; return null; }
        return id;
    }

    static void Log(string command, string target, string result) =>
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {command,-28} {target,-48} {result}");

    public async Task HandleRequest(HttpContext ctx)
    {
        var driver = ReadDriver(ctx.Request.Headers.Authorization.ToString(), out var why);
        if (driver == null)
        {
            Log("(unauthorized)", ctx.Request.Path, "error: 401 " + why);
            ctx.Response.StatusCode = 401;
            ctx.Response.Headers.WWWAuthenticate = $"Bearer error=\"invalid_token\", error_description=\"{why}\"";
            await ctx.Response.WriteAsync("invalid_token: " + why);
            return;
        }
        JObject req;
        byte[] file = null;
        try
        {
            if (ctx.Request.ContentType?.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) == true)
            {
                var form = await ctx.Request.ReadFormAsync();
                req = new JObject();
                // Form keys are case-blind, so "command" also holds the numeric "Command": prefer the name.
                foreach (var (key, values) in form)
                    req[key] = values.FirstOrDefault(v => !long.TryParse(v, out _)) ?? values.FirstOrDefault();
                if (form.Files.Count > 0)
                {
                    using var ms = new MemoryStream();
                    await form.Files[0].CopyToAsync(ms);
                    file = ms.ToArray();
                }
            }
            else
            {
                using var reader = new StreamReader(ctx.Request.Body);
                req = (JObject)Parse(await reader.ReadToEndAsync());
            }
        }
        catch (Exception e)
        {
            Log("(bad request)", "", "error: 400 " + e.Message);
            ctx.Response.StatusCode = 400;
            await ctx.Response.WriteAsync("Bad request: " + e.Message);
            return;
        }
        string answer;
        lock (_gate) answer = Answer(req, file, driver);
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(answer);
    }

    public async Task GetSignature(HttpContext ctx)
    {
        var stopId = ctx.Request.RouteValues["stopId"]?.ToString() ?? "";
        var path = Path.Combine(_dataDir, "signatures", stopId + ".png");
        var found = Path.GetFileName(stopId) == stopId && File.Exists(path);
        Log("getstopcompletesignature", "stop=" + stopId, found ? "ok" : "error: 404 no signature");
        if (!found) { ctx.Response.StatusCode = 404; return; }
        ctx.Response.ContentType = "image/png";
        await ctx.Response.Body.WriteAsync(await File.ReadAllBytesAsync(path));
    }

    static string CommandName(JObject req)
    {
        foreach (var key in new[] { "command", "Command" })
        {
            var v = req[key]?.ToString();
            if (string.IsNullOrEmpty(v)) continue;
            if (!int.TryParse(v, out var i)) return v;
            if (i >= 0 && i < Commands.Length) return Commands[i];
        }
        return "";
    }

    string Answer(JObject req, byte[] file, string driver)
    {
        ReloadIfChanged();
        var command = CommandName(req);
        var requestId = (string)req["requestID"] ?? "";
        var target = new[] { "stop_id", "toStop_id", "orderItem_id", "route_id" }.Where(k => !string.IsNullOrEmpty((string)req[k]))
            .Select(k => (k == "toStop_id" ? "stop" : k.Replace("_id", "")) + "=" + req[k]).FirstOrDefault() ?? "driver=" + driver;
        if (requestId != "" && _answered.TryGetValue(requestId, out var repeat))
        {
            Log(command, target, "ok (repeated request, answered as before)");
            return repeat;
        }
        JObject route = null;
        var answer = new JObject { ["code"] = 0, ["responseID"] = Guid.NewGuid().ToString(), ["ok"] = true, ["message"] = "" };
        string error = Apply(command, req, file, driver, answer, ref route);
        if (error != null)
        {
            answer["ok"] = false;
            answer["message"] = error;
            answer["code"] = command == "" || !Commands.Contains(command) ? 400 : 404;
        }
        if (NotificationAnswers.Contains(command)) answer["notifications"] = new JArray();
        if (VersionAnswers.Contains(command)) answer["routeVersion"] = route?["version"] ?? 0;
        Log(command == "" ? "(no command)" : command, target, error == null ? "ok" : "error: " + error);
        var json = answer.ToString(Formatting.None);
        if (error == null && !command.StartsWith("get"))
        {
            if (requestId != "") _answered[requestId] = json;
            Save();
        }
        return json;
    }

    IEnumerable<JObject> DriverRoutes(string driver) => _routes.Where(r => (string)r["driver_id"] == driver);

    /// <summary>Applies one command; returns null on success or the message of the failure.</summary>
    string Apply(string command, JObject req, byte[] file, string driver, JObject answer, ref JObject route)
    {
        JObject stop = null, item = null;
        // Looks up the route, stop or order item the request names, among the routes of this driver.
        string Lookup(ref JObject r, ref JObject s, ref JObject i, string by)
        {
            var id = (string)req[by] ?? "";
            foreach (var candidate in DriverRoutes(driver))
            {
                if (by == "route_id" && (string)candidate["_id"] == id) { r = candidate; return null; }
                foreach (var st in Stops(candidate))
                {
                    if (by == "stop_id" && (string)st["_id"] == id) { r = candidate; s = st; return null; }
                    var it = by == "orderItem_id" ? ById(Items(st), id) : null;
                    if (it != null) { r = candidate; s = st; i = it; return null; }
                }
            }
            return by switch { "route_id" => "Unknown route ", "stop_id" => "Unknown stop ", _ => "Unknown order item " } + id;
        }
        void ClearActual(JObject s)
        {
            foreach (var f in new[] { "actualArrivalTimestamp", "actualDepartureTimestamp", "actualCompleteTimestamp", "actualDriveStartTimestamp" })
                s[f] = NullTs;
        }
        string err;
        switch (command)
        {
            case "getRouteForDriverAsArray":
            case "getRouteForDriver":
            {
                if (ById(_drivers.OfType<JObject>(), driver) == null) return "Unknown driver " + driver;
                // Published or started routes only: a new route is not yet given out, a finished one no longer.
                var active = DriverRoutes(driver).Where(r => EnumValue(r["status"], RouteStatuses) is 1 or 2).ToList();
                if (command == "getRouteForDriver") answer["route"] = active.FirstOrDefault()?.DeepClone() ?? JValue.CreateNull();
                else answer["routes"] = new JArray(active.Select(r => r.DeepClone()));
                return null;
            }
            case "getRoute":
                if ((err = Lookup(ref route, ref stop, ref item, "route_id")) != null) return err;
                answer["route"] = route.DeepClone();
                return null;
            case "getRouteVersion":
                if ((err = Lookup(ref route, ref stop, ref item, "route_id")) != null) return err;
                answer["version"] = route["version"];
                return null;
            case "startRoute":
                if ((err = Lookup(ref route, ref stop, ref item, "route_id")) != null) return err;
                if (EnumValue(route["status"], RouteStatuses) == 3) return "The route is already finished";
                route["status"] = 2;
                if (!IsSet(route["actualStartTimestamp"])) route["actualStartTimestamp"] = Ts(req["clientTimestamp"]);
                return null;
            case "headToStop":
            {
                if ((err = Lookup(ref route, ref stop, ref item, "route_id")) != null) return err;
                if (EnumValue(route["status"], RouteStatuses) == 3) return "The route is already finished";
                string toId = (string)req["toStop_id"], fromId = (string)req["fromStop_id"] ?? StartId;
                var to = toId == EndId ? null : ById(Stops(route), toId);
                var from = fromId == StartId || fromId == NullId ? null : ById(Stops(route), fromId);
                if (toId != EndId && to == null) return "Unknown stop " + toId;
                if (from == null && fromId != StartId && fromId != NullId) return "Unknown stop " + fromId;
                var ts = Ts(req["clientTimestamp"]);
                route["status"] = 2;
                if (!IsSet(route["actualStartTimestamp"])) route["actualStartTimestamp"] = ts;
                route["currentStop_id"] = toId;
                if (from != null)
                {
                    from["actualDepartureTimestamp"] = ts;
                    if (IsSet(from["actualArrivalTimestamp"])) from["actualOnSiteMinutes"] = (ts - (long)from["actualArrivalTimestamp"]) / 60000;
                }
                if (to != null)
                {
                    to["actualDriveStartTimestamp"] = ts;
                    to["isPostponed"] = false;
                }
                else route["actualDriveHomeStartTimestamp"] = ts;
                return null;
            }
            case "arriveStop":
            {
                if ((err = Lookup(ref route, ref stop, ref item, "stop_id")) != null) return err;
                var ts = Ts(req["clientTimestamp"]);
                stop["actualArrivalTimestamp"] = ts;
                stop["isPostponed"] = false;
                if (IsSet(stop["actualDriveStartTimestamp"])) stop["actualDriveDurationMinutes"] = (ts - (long)stop["actualDriveStartTimestamp"]) / 60000;
                route["currentStop_id"] = stop["_id"];
                route["previousStop_id"] = stop["_id"];
                return null;
            }
            case "completeStop":
            {
                if ((err = Lookup(ref route, ref stop, ref item, "stop_id")) != null) return err;
                stop["actualCompleteTimestamp"] = Ts(req["clientTimestamp"]);
                foreach (var f in new[] { "notes", "paymentAmount", "paymentKind", "paymentReferenceNumber", "signatureName" })
                    if (req[f] != null) stop[f] = req[f].DeepClone();
                var done = (req["completedOrderItem_ids"] as JArray ?? new JArray()).Select(t => t.ToString()).ToHashSet();
                foreach (var it in Items(stop)) it["isComplete"] = done.Contains((string)it["_id"]);
                return null;
            }
            case "postponeStop":
                if ((err = Lookup(ref route, ref stop, ref item, "stop_id")) != null) return err;
                ClearActual(stop);
                stop["postponeReason"] = (string)req["postponeReason"] ?? "";
                stop["postponedTimestamp"] = Ts(req["postponedTimestamp"]);
                stop["isPostponed"] = true;
                return null;
            case "cancelStop":
            {
                if ((err = Lookup(ref route, ref stop, ref item, "stop_id")) != null) return err;
                var ts = Ts(req["clientTimestamp"]);
                ClearActual(stop);
                stop["cancelReason"] = (string)req["cancelReason"] ?? "";
                stop["cancelledTimestamp"] = ts;
                stop["postponedTimestamp"] = ts;
                stop["isCanceled"] = true;
                stop["isPostponed"] = true;
                return null;
            }
            case "uncancelStop":
                if ((err = Lookup(ref route, ref stop, ref item, "stop_id")) != null) return err;
                ClearActual(stop);
                stop["isCanceled"] = false;
                return null;
            case "endRoute":
            {
                if ((err = Lookup(ref route, ref stop, ref item, "route_id")) != null) return err;
                var ts = Ts(req["clientTimestamp"]);
                route["status"] = 3;
                route["actualDriveHomeArrivalTimestamp"] = ts;
                if (IsSet(route["actualDriveHomeStartTimestamp"]))
                    route["actualDriveHomeDurationMinutes"] = (ts - (long)route["actualDriveHomeStartTimestamp"]) / 60000;
                return null;
            }
            case "submitTrackPoints":
            {
                if ((err = Lookup(ref route, ref stop, ref item, "route_id")) != null) return err;
                var routeId = (string)route["_id"];
                if (!_trackPoints.TryGetValue(routeId, out var kept)) _trackPoints[routeId] = kept = new JArray();
                foreach (var p in (req["trackPoints"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    if ((string)p["_id"] is null or NullId) p["_id"] = Guid.NewGuid().ToString();
                    p["route_id"] = routeId;
                    p["driver_id"] = driver;
                    p["truck_id"] = route["truck_id"];
                    p["serverTimestamp"] = Now;
                    kept.Add(p.DeepClone());
                    route["currentLat"] = p["lat"];
                    route["currentLng"] = p["lng"];
                }
                return null;
            }
            case "uploadStopCompleteSignature":
                if ((err = Lookup(ref route, ref stop, ref item, "stop_id")) != null) return err;
                if (file == null) return "No signature file in the request";
                File.WriteAllBytes(Path.Combine(_dataDir, "signatures", (string)stop["_id"] + ".png"), file);
                return null;
            case "uploadOrderItemPhoto":
            {
                if ((err = Lookup(ref route, ref stop, ref item, "orderItem_id")) != null) return err;
                if (file == null) return "No photo file in the request";
                var fileId = Guid.NewGuid().ToString();
                var ext = file.Length > 3 && file[0] == 0x89 && file[1] == 'P' ? ".png" : ".jpg";
                File.WriteAllBytes(Path.Combine(_dataDir, "photos", fileId + ext), file);
                ((JArray)(item["photoFile_ids"] ??= new JArray())).Add(fileId);
                answer["file_id"] = fileId;
                return null;
            }
            case "deleteOrderItemPhotos":
            {
                if ((err = Lookup(ref route, ref stop, ref item, "orderItem_id")) != null) return err;
                var gone = (req["photoFile_ids"] as JArray ?? new JArray()).Select(t => t.ToString()).ToHashSet();
                item["photoFile_ids"] = new JArray((item["photoFile_ids"] as JArray ?? new JArray()).Where(t => !gone.Contains(t.ToString())));
                foreach (var id in gone.Where(id => Path.GetFileName(id) == id))
                    foreach (var f in Directory.GetFiles(Path.Combine(_dataDir, "photos"), id + ".*")) File.Delete(f);
                return null;
            }
            default:
                return "Unknown command: " + (command == "" ? "(none)" : command);
        }
    }
}
