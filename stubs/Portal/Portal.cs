// Stand-in for the VPN provider's web portal, which can't be had here: login with the server list,
// geoip and the servers' flags, served from portal.json on HttpListener. Not the provider's code.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace Portal;

public sealed class PortalServer : IDisposable
{
    // 1x1 transparent PNG, the placeholder for every flag
    static readonly byte[] Blank = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=");

    readonly HttpListener listener = new();
    readonly JsonNode data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "portal.json")))!;

    public static void Main(string[] args)
    {
        string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
        using var portal = new PortalServer(prefix);
        Console.WriteLine("Portal stand-in listening on " + prefix);
        Thread.Sleep(Timeout.Infinite);
    }

    public PortalServer(string prefix)
    {
        listener.Prefixes.Add(prefix);
        listener.Start();
        Task.Run(Serve);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { Handle(ctx.Request, ctx.Response); }
            catch (Exception) { ctx.Response.StatusCode = 500; }
            ctx.Response.Close();
        }
    }

    void Handle(HttpListenerRequest req, HttpListenerResponse res)
    {
        string path = req.Url!.AbsolutePath;
        if (req.HttpMethod == "POST" && path == "/api/AppController/login")
            Send(res, Login(HttpUtility.ParseQueryString(new StreamReader(req.InputStream).ReadToEnd()), req.Url));
        else if (req.HttpMethod == "GET" && path == "/api/geoip/index.php")
        {
            string ip = req.QueryString["ip"] ?? req.RemoteEndPoint.Address.ToString();
            if (data["geoip"]![ip] is JsonObject place)
                Send(res, new JsonObject { ["ip"] = ip, ["country"] = place["country"]!.DeepClone(), ["city"] = place["city"]!.DeepClone() });
            else
                res.StatusCode = 404;
        }
        else if (req.HttpMethod == "GET" && path.StartsWith("/flags/") && path.EndsWith(".png"))
        {
            res.ContentType = "image/png";
            res.OutputStream.Write(Blank);
        }
        else
            res.StatusCode = 404;
    }

    JsonObject Login(System.Collections.Specialized.NameValueCollection form, Uri url)
    {
        string email = form["email"] ?? "", pass = form["user_pass"] ?? "";
        if (email == "" || pass == "")
            return new JsonObject { ["success"] = "False", ["message"] = "Please enter your email and password" };
        var user = data["users"]!.AsArray().FirstOrDefault(u => (string)u!["email"]! == email && (string)u!["password"]! == pass);
        if (user == null)
            return new JsonObject { ["success"] = "False", ["message"] = "Wrong email or password" };
        var servers = data["servers"]!.DeepClone().AsArray();
        foreach (var s in servers)
            s!["flag"] = url.GetLeftPart(UriPartial.Authority) + (string)s["flag"]!;
        return new JsonObject
        {
            ["success"] = "True",
            ["users_expiry_date"] = new JsonObject { ["expiry_date"] = user["expiry_date"]!.DeepClone() },
            ["server"] = servers,
        };
    }

    static void Send(HttpListenerResponse res, JsonObject body)
    {
        res.ContentType = "application/json";
        res.OutputStream.Write(Encoding.UTF8.GetBytes(body.ToJsonString()));
    }

    public void Dispose() => listener.Close();
}
