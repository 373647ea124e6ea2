/*
 * Turns subscription text into Node records: a body without any "://" is taken as one base64
 * block, each remaining non-comment line is parsed by its scheme, and duplicate lines collapse by
 * their hashed Id.
 */
using System.Text;

namespace VellaRen.Core;
public static partial class SubscriptionParser
{
  public static string Decode64(string text)
  {
    var t=text.Trim().Replace('-','+').Replace('_','/');
    // Pads to a multiple of four: a 10-character input gets two '=' to reach 12.
    t=t.PadRight((t.Length+3)/4*4,'=');
    return Encoding.UTF8.GetString(Convert.FromBase64String(t));
  }
  /// <summary>
  /// Keys and values are unescaped, a repeated key keeps its last value and a part without '=' maps
  /// to an empty string: "?a=1&amp;a=2&amp;b" gives a=2 and b="".
  /// </summary>
  public static Dictionary<string,string>Query(string query)=>query.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries).Select(p=>p.Split('=',2)).GroupBy(p=>Uri.UnescapeDataString(p[0])).ToDictionary(g=>g.Key,g=>Uri.UnescapeDataString(g.Last().Length==2?g.Last()[1]:""));
  public static Uri ShadowsocksUri(string raw)
  {
    var r=raw.Substring(5).Split('#')[0];if(!r.Contains('@'))
    {
      int i=r.IndexOf('?');r=Decode64(i>=0?r[..i]:r)+(i>=0?r[i..]:"");
    }
    int a=r.LastIndexOf('@');if(a<1)throw new FormatException("Invalid Shadowsocks endpoint");
    // The userinfo is re-escaped so characters such as ':' in it cannot confuse Uri's host and
    // port parsing.
    return new Uri("ss://"+Uri.EscapeDataString(Uri.UnescapeDataString(r[..a]))+"@"+r[(a+1)..]);
  }
  public static Node[] Parse(string content,string source)
  {
    content=content.Trim().TrimStart('\uFEFF');
    if(!content.Contains("://"))
    {
      try{content=Decode64(content);}catch(FormatException){return [Invalid(content,source,"Malformed subscription encoding")];}
    }
    return content.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).Where(s=>!s.TrimStart().StartsWith('#')).Select(s=>ParseLine(s.Trim(),source)).GroupBy(n=>n.Id).Select(g=>g.First()).ToArray();
  }
  /// <summary>
  /// vmess, vless, trojan and ss links become nodes; any other scheme is kept as unsupported, and
  /// a line that cannot be read becomes an invalid entry.
  /// </summary>
  public static Node ParseLine(string line,string source)
  {
    // An index below 1 means there is no scheme before "://".
    int s=line.IndexOf("://",StringComparison.Ordinal);if(s<1)return Invalid(line,source,"Unreadable configuration");
    var protocol=line[..s].ToLowerInvariant();var id=Node.Hash(line);
    // The name is the link's #fragment; vmess keeps it as "ps" inside the encoded JSON.
    int f=line.IndexOf('#');var name=f<0?"":Uri.UnescapeDataString(line[(f+1)..]);
    try
    {
      string host;int port;
      if(protocol=="vmess")
      {
        var json=System.Text.Json.Nodes.JsonNode.Parse(Decode64(line[8..].Split('#')[0]))!;
        host=json["add"]?.ToString()??"";port=int.Parse(json["port"]?.ToString()??"");name=json["ps"]?.ToString() is {Length:>0} ps?ps:name;
      }
      else if(protocol is "vless" or "trojan"){var uri=new Uri(line);host=uri.Host;port=uri.Port;}
      else if(protocol=="ss"){var uri=ShadowsocksUri(line);host=uri.Host;port=uri.Port;}
      else return new(id,name,protocol,"",0,source,line,"Unsupported protocol: "+protocol,null);
      if(host.Length==0||port is<1 or>65535)return Invalid(line,source,"Invalid server address");
      return new(id,name.Length>0?name:host,protocol,host,port,source,line);
    }
    catch(Exception e)when(e is FormatException or UriFormatException or System.Text.Json.JsonException or OverflowException or ArgumentException)
    {
      return Invalid(line,source,"Unreadable configuration");
    }
  }
  /// <summary>
  /// The Id hashes the raw line, so identical bad lines collapse into one entry in Parse.
  /// </summary>
  static Node Invalid(string raw,string source,string reason)=>new(Node.Hash(raw),"Invalid configuration","unknown","",0,source,raw,reason,null);
}
