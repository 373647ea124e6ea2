using System.Text;

namespace VellaRen.Core;
public static partial class SubscriptionParser
{
  /// <summary>
  /// Accepts standard or URL-safe base64, with or without padding and surrounding whitespace;
  /// throws FormatException on invalid input.
  /// </summary>
  public static string Decode64(string text)
  {
    var t=text.Trim().Replace('-','+').Replace('_','/');
    // Restores stripped padding, e.g. length 10 becomes 12 with two '='.
    t=t.PadRight((t.Length+3)/4*4,'=');
    return Encoding.UTF8.GetString(Convert.FromBase64String(t));
  }
  /// <summary>
  /// Duplicate keys keep the last value; a key with no '=' maps to an empty string.
  /// </summary>
  public static Dictionary<string,string>Query(string query)=>query.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries).Select(p=>p.Split('=',2)).GroupBy(p=>Uri.UnescapeDataString(p[0])).ToDictionary(g=>g.Key,g=>Uri.UnescapeDataString(g.Last().Length==2?g.Last()[1]:""));
  public static Uri ShadowsocksUri(string raw)
  {
    // Legacy links base64-encode the whole "method:password@host:port" part; any query after '?'
    // stays plain.
    var r=raw.Substring(5).Split('#')[0];if(!r.Contains('@'))
    {
      int i=r.IndexOf('?');r=Decode64(i>=0?r[..i]:r)+(i>=0?r[i..]:"");
    }
    int a=r.LastIndexOf('@');if(a<1)throw new FormatException("Invalid Shadowsocks endpoint");
    // Re-escapes the user info so a password containing ':' or '@' still forms a valid Uri.
    return new Uri("ss://"+Uri.EscapeDataString(Uri.UnescapeDataString(r[..a]))+"@"+r[(a+1)..]);
  }
  public static Node[] Parse(string content,string source)
  {
    content=content.Trim().TrimStart('\uFEFF');
    if(!content.Contains("://"))
    {
      try{content=Decode64(content);}catch(FormatException){return [Invalid(content,source,"Malformed subscription encoding")];}
    }
    // Lines starting with '#' are skipped, and entries with the same Id keep only the first
    // occurrence.
    return content.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).Where(s=>!s.TrimStart().StartsWith('#')).Select(s=>ParseLine(s.Trim(),source)).GroupBy(n=>n.Id).Select(g=>g.First()).ToArray();
  }
  static Node Invalid(string raw,string source,string reason)=>new(Node.Hash(raw),"Invalid configuration","unknown","",0,source,raw,reason,null);
}
