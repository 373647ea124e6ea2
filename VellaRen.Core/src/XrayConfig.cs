/*
 * Turns one subscription node into a complete Xray JSON config string, with a loopback SOCKS
 * inbound on the given port and a single outbound to the node. Build first fills protocol-specific
 * settings and a shared query dictionary q, plus the type, security and sni variables, from the
 * node's raw link. It then uses those shared values to build the transport and TLS/REALITY stream
 * settings, so every branch must leave them set. Strings converts string lists into JSON arrays
 * for the fields that Xray takes as lists.
 */
using System.Text.Json.Nodes;

namespace VellaRen.Core;

public static class XrayConfig
{
    /// <summary>
    /// Throws ArgumentException for unsupported nodes, FormatException for bad Shadowsocks
    /// credentials, and NotSupportedException for an unknown transport or security value.
    /// </summary>
    public static string Build(Node node, int port)
    {
        if (!node.Supported)
            throw new ArgumentException(node.UnsupportedReason);
        // "ss" is renamed to Xray's "shadowsocks"; any other protocol name passes through
        // unchanged.
        var outbound = new JsonObject { ["tag"] = "proxy", ["protocol"] = node.Protocol == "ss" ? "shadowsocks" : node.Protocol };
        // For vmess, q is filled from the JSON, and for Shadowsocks it stays empty, so every later
        // q lookup falls back to its default.
        Dictionary<string, string> q = new();
        string user = "";
        string type = "tcp";
        string security = "none";
        string sni = node.Host;
        string host = node.Host;
        // Only the dial address uses ConnectAddress; sni and Host headers still default to
        // node.Host.
        string connect = node.ConnectAddress ?? host;
        JsonObject settings;
        if (node.Protocol == "vmess")
        {
            // Drops the first eight characters of the raw link and any text after '#', then
            // decodes the rest with Decode64 and parses it as JSON.
            var json = System.Text.Json.Nodes.JsonNode.Parse(SubscriptionParser.Decode64(node.Raw[8..].Split('#')[0]))!;
            user = json["id"]!.ToString();
            type = json["net"]?.ToString() ?? "tcp";
            security = json["tls"]?.ToString() == "tls" ? "tls" : "none";
            q["path"] = json["path"]?.ToString() ?? "/";
            q["host"] = json["host"]?.ToString() ?? "";
            // vmess has no separate service-name field, so its path also serves as the gRPC
            // serviceName.
            q["serviceName"] = json["path"]?.ToString() ?? "";
            // A non-empty "sni" wins, then a non-empty "host", then the node host; for example sni
            // "" and host "cdn.example" give "cdn.example".
            sni = json["sni"]?.ToString() is { Length: > 0 } given ? given : string.IsNullOrEmpty(q["host"]) ? host : q["host"];
            settings = new JsonObject { ["vnext"] = new JsonArray(new JsonObject {
                ["address"] = connect, ["port"] = node.Port, ["users"] = new JsonArray(new JsonObject{
                    ["id"] = user, ["alterId"] = int.TryParse(json["aid"]?.ToString(), out var aid) ? aid : 0,
                    ["security"] = json["scy"]?.ToString() ?? "auto"})}) };
        }
        else if (node.Protocol == "ss")
        {
            var uri = SubscriptionParser.ShadowsocksUri(node.Raw);
            var userInfo = Uri.UnescapeDataString(uri.UserInfo);
            // Credentials without a colon are treated as encoded and decoded before splitting.
            if (!userInfo.Contains(':')) userInfo = SubscriptionParser.Decode64(userInfo);
            // The limit of two parts keeps any colons inside the password: "aes-128-gcm:a:b" gives
            // method "aes-128-gcm" and password "a:b".
            var parts = userInfo.Split(':', 2);
            if (parts.Length != 2) throw new FormatException("Invalid Shadowsocks credentials");
            settings = new JsonObject { ["servers"] = new JsonArray(new JsonObject {
                ["address"] = connect, ["port"] = node.Port, ["method"] = parts[0], ["password"] = parts[1] }) };
        }
        else
        {
            var uri = new Uri(node.Raw);
            q = SubscriptionParser.Query(uri.Query);
            // The unescaped user part is the VLESS id, or the Trojan password in the else branch
            // below.
            user = Uri.UnescapeDataString(uri.UserInfo);
            type = q.GetValueOrDefault("type", "tcp");
            // Trojan defaults to TLS when the link has no security parameter, and VLESS defaults
            // to none.
            security = q.GetValueOrDefault("security", node.Protocol == "trojan" ? "tls" : "none");
            // A non-empty "sni" takes priority, then "peer", then the node host.
            sni = q.GetValueOrDefault("sni") is { Length: > 0 } given ? given : q.GetValueOrDefault("peer", host);
            if (node.Protocol == "vless")
            {
                var u = new JsonObject { ["id"] = user, ["encryption"] = q.GetValueOrDefault("encryption","none") };
                // "flow" is only written when it has a non-blank value, so blank flows are left
                // out of the user object.
                if (q.TryGetValue("flow", out var flow) && !string.IsNullOrWhiteSpace(flow)) u["flow"]=flow;
                settings = new JsonObject { ["vnext"] = new JsonArray(new JsonObject
                {
                    ["address"] = connect, ["port"] = node.Port,
                    ["users"] = new JsonArray(u)
                }) };
            }
            else
                settings = new JsonObject { ["servers"] = new JsonArray(new JsonObject
                {
                    ["address"] = connect, ["port"] = node.Port, ["password"] = user
                }) };
        }
        outbound["settings"] = settings;
        // Covers links that carry an empty "security=" value, which GetValueOrDefault returns as
        // "" rather than the default.
        if (string.IsNullOrWhiteSpace(security)) security = node.Protocol == "trojan" ? "tls" : "none";
        // Maps link-style transport names onto Xray's: "" or "raw" becomes "tcp", "splithttp"
        // becomes "xhttp", "h2" becomes "http", and others are kept.
        type = type is "" or "raw" ? "tcp" : type == "splithttp" ? "xhttp" : type == "h2" ? "http" : type;
        var stream = new JsonObject { ["network"] = type, ["security"] = security };
        switch (type)
        {
            case "ws":
                stream["wsSettings"] = new JsonObject { ["path"] = q.GetValueOrDefault("path","/"), ["headers"] = new JsonObject {
                ["Host"] = q.GetValueOrDefault("host",host) } }; break;
            case "grpc":
                stream["grpcSettings"] = new JsonObject { ["serviceName"] = q.GetValueOrDefault("serviceName",""),
                ["multiMode"] = q.GetValueOrDefault("mode")=="multi" }; break;
            case "httpupgrade":
                stream["httpupgradeSettings"] = new JsonObject { ["path"] = q.GetValueOrDefault("path","/"),
                ["host"] = q.GetValueOrDefault("host",host) }; break;
            case "xhttp":
                var xhttp = new JsonObject { ["path"] = q.GetValueOrDefault("path","/"),
                ["host"] = q.GetValueOrDefault("host",host), ["mode"] = q.GetValueOrDefault("mode","auto") };
                if (q.TryGetValue("extra", out var extra) && !string.IsNullOrWhiteSpace(extra))
                    xhttp["extra"] = System.Text.Json.Nodes.JsonNode.Parse(extra);
                stream["xhttpSettings"] = xhttp;
                break;
            // The host list is split on commas, so "a.com,b.com" gives two entries.
            case "http": stream["httpSettings"] = new JsonObject { ["path"] = q.GetValueOrDefault("path","/"),
                ["host"] = Strings(q.GetValueOrDefault("host",host).Split(',')) }; break;
            // Plain TCP gets no tcpSettings; only headerType=http adds the HTTP header disguise.
            case "tcp": if (q.GetValueOrDefault("headerType")=="http") stream["tcpSettings"] = new JsonObject {
                ["header"] = new JsonObject{["type"]="http",["request"]=new JsonObject{["path"]=Strings([q.GetValueOrDefault("path","/")]),
                ["headers"]=new JsonObject{["Host"]=Strings([q.GetValueOrDefault("host",host)])}}} }; break;
            default: throw new NotSupportedException("Unsupported transport: "+type);
        }
        if (security == "tls")
        {
            var tls = new JsonObject {
                ["serverName"] = sni, ["allowInsecure"] = false,
                ["fingerprint"] = q.GetValueOrDefault("fp","chrome") };
            // ALPN is only set when non-empty; "h2,http/1.1" becomes a two-element array.
            if (q.TryGetValue("alpn", out var alpn) && alpn.Length>0) tls["alpn"]=Strings(alpn.Split(','));
            stream["tlsSettings"] = tls;
        }
        else if (security == "reality")
            stream["realitySettings"] = new JsonObject { ["serverName"]=sni,
                ["fingerprint"]=q.GetValueOrDefault("fp","chrome"), ["publicKey"]=q.GetValueOrDefault("pbk",""),
                ["shortId"]=q.GetValueOrDefault("sid",""), ["spiderX"]=q.GetValueOrDefault("spx","/") };
        else if (security != "none") throw new NotSupportedException("Unsupported stream security");
        outbound["streamSettings"] = stream;
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "none" },
            ["inbounds"] = new JsonArray(new JsonObject {
                ["tag"]="local", ["listen"]="127.0.0.1", ["port"]=port, ["protocol"]="socks",
                ["settings"] = new JsonObject { ["auth"]="noauth", ["udp"]=true, ["ip"]="127.0.0.1" } }),
            ["outbounds"] = new JsonArray(outbound)
        };
        return config.ToJsonString(LocalStore.Json);
    }
    /// <summary>
    /// Each value is cast to JsonNode? so the array is built from a JsonNode?[] as the JsonArray
    /// constructor expects.
    /// </summary>
    public static JsonArray Strings(IEnumerable<string> strings) =>
        new(strings.Select(s => (JsonNode?)JsonValue.Create(s)).ToArray());
}
