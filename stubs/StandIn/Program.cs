// Stand-in for every server the launcher calls (Mojang, BMCLAPI, Modrinth and its MCIM mirror, GitHub...),
// used by tests/run: an HTTP proxy on 127.0.0.1 that answers CONNECT for the hosts in Hosts with TLS, under a
// certificate it makes at start, signed by a CA it writes as PEM. Clients reach it through HTTPS_PROXY and trust it
// through SSL_CERT_FILE. Every answer is computed from data/ and the jars tests/run builds, never a canned answer.
// Usage: StandIn <port> <ca-pem-path> <data-dir> <build-dir>
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

record Request(string Method, string Host, string Path, Dictionary<string, string> Query, Dictionary<string, string> Headers, byte[] Body)
{
    public Dictionary<string, string> Form() => Program.ParseQuery(Encoding.UTF8.GetString(Body));
    public JsonNode? Json() => JsonNode.Parse(Body);
}

record Response(int Status, string ContentType, byte[] Body)
{
    public static Response Json(string s, int status = 200) => new(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(s));
    public static Response Json(JsonNode n, int status = 200) => Json(n.ToJsonString(), status);
    public static Response Bytes(byte[] b, string type = "application/octet-stream") => new(200, type, b);
    public static Response? File(string path) => System.IO.File.Exists(path) ? Bytes(System.IO.File.ReadAllBytes(path)) : null;
}

static class Program
{
    public static string DataDir = "", BuildDir = "";

    // Host name -> handler; the server certificate names every host here.
    static readonly Dictionary<string, Func<Request, Response?>> Hosts = new()
    {
        ["piston-meta.mojang.com"] = Mojang.Handle,
        ["piston-data.mojang.com"] = Mojang.Handle,
        ["launchermeta.mojang.com"] = Mojang.Handle,
        ["launcher.mojang.com"] = Mojang.Handle,
        ["libraries.minecraft.net"] = Mojang.Handle,
        ["resources.download.minecraft.net"] = Mojang.Handle,
        ["bmclapi2.bangbang93.com"] = r => Mojang.Handle(r) ?? Loaders.Handle(r),
        ["api.modrinth.com"] = Modrinth.Handle,
        ["cdn.modrinth.com"] = Modrinth.Handle,
        ["mod.mcimirror.top"] = Modrinth.Handle,
        ["api.mojang.com"] = Skins.Handle,
        ["sessionserver.mojang.com"] = Skins.Handle,
        ["textures.minecraft.net"] = Skins.Handle,
        ["api.github.com"] = GitHub.Handle,
        ["github.com"] = GitHub.Handle,
        ["meta.fabricmc.net"] = Loaders.Handle,
        ["meta.quiltmc.org"] = Loaders.Handle,
        ["maven.fabricmc.net"] = Loaders.Handle,
        ["maven.quiltmc.org"] = Loaders.Handle,
        ["files.minecraftforge.net"] = Loaders.Handle,
        ["maven.minecraftforge.net"] = Loaders.Handle,
        ["maven.neoforged.net"] = Loaders.Handle,
        ["login.microsoftonline.com"] = MicrosoftLogin.Handle,
        ["user.auth.xboxlive.com"] = MicrosoftLogin.Handle,
        ["xsts.auth.xboxlive.com"] = MicrosoftLogin.Handle,
        ["api.minecraftservices.com"] = MicrosoftLogin.Handle,
    };

    static async Task Main(string[] args)
    {
        DataDir = args[2];
        BuildDir = args[3];
        var (cert, caPem) = MakeCertificate();
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        // Written last (and whole), so that its presence tells tests/run the proxy is listening.
        File.WriteAllText(args[1] + ".tmp", caPem);
        File.Move(args[1] + ".tmp", args[1], true);
        Console.WriteLine($"stand-in listening on 127.0.0.1:{args[0]}");
        while (true) _ = Serve(await listener.AcceptTcpClientAsync(), cert);
    }

    static (SslStreamCertificateContext, string) MakeCertificate()
    {
        var now = DateTimeOffset.UtcNow;
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caReq = new CertificateRequest("CN=MCLauncher stand-in CA", caKey, HashAlgorithmName.SHA256);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caReq.PublicKey, false));
        using var ca = caReq.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=MCLauncher stand-in", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var host in Hosts.Keys) san.AddDnsName(host);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        var serial = RandomNumberGenerator.GetBytes(8);
        serial[0] &= 0x7f;
        using var leaf = req.Create(ca, now.AddDays(-1), now.AddDays(29), serial).CopyWithPrivateKey(key);
        var cert = X509CertificateLoader.LoadPkcs12(leaf.Export(X509ContentType.Pfx), null);
        return (SslStreamCertificateContext.Create(cert, null, offline: true), ca.ExportCertificatePem() + "\n");
    }

    static async Task Serve(TcpClient client, SslStreamCertificateContext cert)
    {
        using var _ = client;
        try
        {
            var net = client.GetStream();
            var connect = (await ReadHead(net))?[0].Split(' ');
            var host = connect?[1].Split(':')[0] ?? "";
            // Only a CONNECT to a listed host is served. Anything else, including a plain-HTTP
            // proxy request, gets 502, where a general proxy would forward it.
            if (connect?[0] != "CONNECT" || !Hosts.TryGetValue(host, out var handler))
            {
                await net.WriteAsync("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
                return;
            }
            await net.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
            using var ssl = new SslStream(net);
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificateContext = cert });
            var io = new BufferedStream(ssl);
            // HTTP/1.1 keep-alive: one request after another until the client closes.
            while (await ReadHead(io) is { } lines)
            {
                var line = lines[0].Split(' ');
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var h in lines.Skip(1).Select(l => l.Split(':', 2))) headers[h[0].Trim()] = h[1].Trim();
                // The body is read only by Content-Length, so a chunked request body, which real
                // HTTP/1.1 servers accept, is not read.
                var body = new byte[headers.TryGetValue("Content-Length", out var len) ? int.Parse(len) : 0];
                await io.ReadExactlyAsync(body);
                var q = line[1].IndexOf('?');
                var request = new Request(line[0], host, Uri.UnescapeDataString(q < 0 ? line[1] : line[1][..q]),
                    ParseQuery(q < 0 ? "" : line[1][(q + 1)..]), headers, body);
                Response res;
                try { res = handler(request) ?? new(404, "text/plain", "not found"u8.ToArray()); }
                catch (Exception ex) { Console.Error.WriteLine(ex); res = new(500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); }
                Console.WriteLine($"{line[0]} https://{host}{line[1]} -> {res.Status}");
                // The reason phrase is the HttpStatusCode enum name, such as NotFound, where real
                // servers send the standard phrase, such as Not Found.
                await io.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {res.Status} {(HttpStatusCode)res.Status}\r\n" +
                    $"Content-Type: {res.ContentType}\r\nContent-Length: {res.Body.Length}\r\n\r\n"));
                if (line[0] != "HEAD") await io.WriteAsync(res.Body);
                await io.FlushAsync();
            }
        }
        catch (Exception ex) when (ex is IOException or System.Security.Authentication.AuthenticationException) { }
    }

    // Reads a request or CONNECT head up to the blank line; null when the peer closed first.
    static async Task<List<string>?> ReadHead(Stream s)
    {
        var buf = new List<byte>();
        var one = new byte[1];
        while (buf.Count < 4 || buf[^1] != '\n' || buf[^2] != '\r' || buf[^3] != '\n' || buf[^4] != '\r')
        {
            if (await s.ReadAsync(one) == 0) return null;
            buf.Add(one[0]);
        }
        return Encoding.UTF8.GetString(buf.ToArray()).Split("\r\n").Where(l => l != "").ToList();
    }

    public static Dictionary<string, string> ParseQuery(string s)
    {
        var d = new Dictionary<string, string>();
        foreach (var p in s.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2)))
            d[Unescape(p[0])] = p.Length > 1 ? Unescape(p[1]) : "";
        return d;
    }

    static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    public static string Sha1(byte[] b) => Convert.ToHexStringLower(SHA1.HashData(b));

    // A w×h RGBA PNG, each pixel from color(x, y) as 0xRRGGBBAA; plain code, no image library.
    public static byte[] Png(int w, int h, Func<int, int, uint> color)
    {
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            for (int y = 0; y < h; y++)
            {
                z.WriteByte(0);
                for (int x = 0; x < w; x++) z.Write(BigEndian(color(x, y)));
            }
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        void Chunk(string type, byte[] data)
        {
            byte[] typed = [.. Encoding.ASCII.GetBytes(type), .. data];
            uint crc = ~0u;
            foreach (var b in typed)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
            }
            png.Write(BigEndian((uint)data.Length));
            png.Write(typed);
            png.Write(BigEndian(~crc));
        }
        Chunk("IHDR", [.. BigEndian((uint)w), .. BigEndian((uint)h), 8, 6, 0, 0, 0]);
        Chunk("IDAT", raw.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }

    static byte[] BigEndian(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
}
