/*
 * Defines connection states and rules for filtering scan results, gives connections stable
 * numbered names, and maps hosts to country codes. ConnectionRules filters each ScanResult in two
 * tiers: Visible for display, then Accepts for connecting. RecoveryCandidates ranks the accepted
 * results that have not been tried yet. ConnectionNames builds labels through CountryLookup.Name
 * and persists its numbering through LocalStore. CountryLookup loads its range table once on first
 * use and binary-searches it, which relies on the ranges being sorted and non-overlapping; it also
 * caches foreign host resolutions for five minutes.
 */
using System.Collections.Concurrent;

namespace VellaRen.Core;

public enum ConnectionState { Idle, Scanning, Connecting, Connected, Recovering, Faulted }
/// <summary>
/// Auto tries the local profiles first and then the subscription servers.
/// </summary>
public enum ConnectionMethod { Auto, Method1, Method2 }
public enum ResultSort { Quality, Ping, Jitter, Loss, Download, Upload }

public sealed record ServerLocation(string Code,string? Ip);

public static class ConnectionRules
{
    public static readonly TimeSpan InitialTimeout = TimeSpan.FromMilliseconds(1500);
    public const int InitialConcurrency = 16;

    /// <summary>
    /// Only two-letter codes pass, so "Unknown", "Local" and "All" are never foreign; IR and ZZ are
    /// excluded explicitly.
    /// </summary>
    public static bool KnownForeignCountry(string code)=>code.Length==2 && code!="IR" && code!="ZZ";

    /// <summary>
    /// Measured metrics win; otherwise a finite LatencyMs is used, and a non-finite one yields
    /// null, which makes the result invisible.
    /// </summary>
    public static double? Ping(ScanResult r) => r.Metrics?.PingMs ?? (double.IsFinite(r.LatencyMs) ? r.LatencyMs : null);

    /// <summary>
    /// Method1 results skip the country check. A result that lists services passes only with full
    /// coverage.
    /// </summary>
    public static bool Visible(ScanResult r) =>
        r.Stage != "Cached" &&
        r.Online &&
        Ping(r) is {} ping &&
        double.IsFinite(ping) &&
        ping>=0 &&
        ping<500 &&
        (r.Method==ConnectionMethod.Method1 || KnownForeignCountry(r.CountryCode)) &&
        (r.Services.Length==0 || r.FullCoverage);

    /// <summary>
    /// Stricter than Visible: the stage must be Complete or Connected and full coverage is required
    /// even with no services. With a locked country, only Method2 results in that country qualify.
    /// </summary>
    public static bool Accepts(ScanResult r, QualityPolicy quality, string? lockedCountry = null) =>
        Visible(r) &&
        r.Stage is "Complete" or "Connected" &&
        r.FullCoverage &&
        quality.Accepts(r) &&
        (lockedCountry is null || (r.Method==ConnectionMethod.Method2 && r.CountryCode==lockedCountry));

    /// <summary>
    /// Example: 0 failures gives 30s, 1 gives 60s, 2 gives 120s, 3 or more gives 300s.
    /// </summary>
    public static TimeSpan RetryDelay(int failedCycles)=>TimeSpan.FromSeconds(failedCycles switch{<=0=>30,1=>60,2=>120,_=>300});
    /// <summary>
    /// Excluding attempted ids makes each recovery pass move on to the next ranked candidate.
    /// </summary>
    public static IEnumerable<ScanResult> RecoveryCandidates(IEnumerable<ScanResult> results,QualityPolicy quality,
        ISet<string> attempted,string? lockedCountry)=>
        Ranking.Order(results.Where(r=>!attempted.Contains(r.Id)&&Accepts(r,quality,lockedCountry)));
}

public sealed class ConnectionNames
{
    private readonly LocalStore store;
    private readonly object gate=new();
    private readonly Dictionary<string,int> numbers;
    private bool dirty;
    public ConnectionNames(LocalStore store){this.store=store;numbers=store.Read<Dictionary<string,int>>("connection-names.json",new Dictionary<string,int>());}
    public string For(string id,string country){lock(gate){
        // A new id gets one more than the highest number, so {a:1,b:4} gives 5; because nothing is
        // removed, gaps are never refilled.
        if(!numbers.TryGetValue(id,out var n)){n=(numbers.Values.DefaultIfEmpty(0).Max()+1);numbers[id]=n;dirty=true;}
        // The 000 format pads numbers, so 5 shows as node 005.
        return $"{CountryLookup.Name(country)} - node {n:000}";
    }}
    /// <summary>
    /// Writes only when an id was added since the last save; the lock keeps the dictionary from
    /// changing mid-write.
    /// </summary>
    public void Save(){lock(gate){if(dirty){store.Write("connection-names.json",numbers);dirty=false;}}}
}

/// <summary>Resolves endpoints and maps addresses to country codes from the bundled local IP ranges.</summary>
public sealed class CountryLookup
{
    private readonly record struct Range(UInt128 Start,UInt128 End,string Code);
    private readonly Lazy<Task<Range[]>> database;
    private readonly ConcurrentDictionary<string,(ServerLocation Location,DateTimeOffset Time)> cache=new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<string,CancellationToken,Task<System.Net.IPAddress[]>> resolver;

    public CountryLookup(string root,Func<string,CancellationToken,Task<System.Net.IPAddress[]>>? resolver=null)
    {
        // The file is read on a thread-pool thread at the first lookup only; a faulted load stays
        // cached and rethrows on every later await.
        database=new(()=>Task.Run(()=>Load(System.IO.Path.Combine(root,"assets","geo","country-ranges.bin.gz"))));
        this.resolver=resolver??((host,ct)=>System.Net.Dns.GetHostAddressesAsync(host,ct));
    }

    private static Range[] Load(string file)
    {
        // A missing file gives an empty table, so every lookup returns Unknown.
        if(!File.Exists(file))return[];
        using var stream=new System.IO.Compression.GZipStream(File.OpenRead(file),System.IO.Compression.CompressionMode.Decompress);
        using var reader=new BinaryReader(stream);
        if(reader.ReadUInt32()!=860308312u)throw new IOException("Invalid country database");
        // The size bound stops a corrupt count from driving a huge allocation.
        var count=reader.ReadInt32();if(count is<1 or>2_000_000)throw new IOException("Invalid country database size");
        var ranges=new Range[count];
        // Each record holds a 16-byte start, a 16-byte end and two single-byte code characters.
        for(int i=0;i<count;i++){var start=Read128(reader);var end=Read128(reader);var code=new string([(char)reader.ReadByte(),(char)reader.ReadByte()]);ranges[i]=new(start,end,code);}
        return ranges;
    }

    private static UInt128 Read128(BinaryReader reader)
    {
        // The low 64 bits come first in the stream.
        ulong low=reader.ReadUInt64();ulong high=reader.ReadUInt64();return((UInt128)high<<64)|low;
    }
    public static UInt128 Number(System.Net.IPAddress ip)
    {
        if(ip.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork)ip=ip.MapToIPv6();
        UInt128 value=0;foreach(var b in ip.GetAddressBytes())value=(value<<8)|b;return value;
    }

    public async Task<string> FindAsync(System.Net.IPAddress ip)
    {
        if(System.Net.IPAddress.IsLoopback(ip))return "Unknown";
        var ranges=await database.Value;var value=Number(ip);int low=0,high=ranges.Length-1;
        // Both range bounds are inclusive.
        while(low<=high){int middle=low+(high-low)/2;var range=ranges[middle];if(value<range.Start)high=middle-1;else if(value>range.End)low=middle+1;else return range.Code=="ZZ"?"Unknown":range.Code;}
        return "Unknown";
    }

    public void Clear() => cache.Clear();

    public async Task<ServerLocation> ResolveAsync(string host,CancellationToken ct,bool force=false,string? preferredIp=null)
    {
        // The force flag bypasses the cache; only foreign results are ever cached.
        if(!force&&cache.TryGetValue(host,out var cached)&&DateTimeOffset.UtcNow-cached.Time<TimeSpan.FromMinutes(5))return cached.Location;
        try{
            // Literal addresses, including bracketed IPv6, skip DNS. Resolution is capped at two
            // seconds, and the resulting TimeoutException is caught below.
            var ips=System.Net.IPAddress.TryParse(host.Trim('[',']'),out var parsed)?[parsed]:await resolver(host,ct).WaitAsync(TimeSpan.FromSeconds(2),ct);
            // The preferred IP comes first, then IPv4, then IPv6; the first foreign match is
            // returned.
            foreach(var ip in ips.OrderBy(a=>a.ToString()==preferredIp?-1:a.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?0:1))
            {
                var country=await FindAsync(ip);
                if(ConnectionRules.KnownForeignCountry(country)){var location=new ServerLocation(country,ip.ToString());cache[host]=(location,DateTimeOffset.UtcNow);return location;}
            }
            // With no foreign address, the first address's country is returned uncached, so the
            // next call resolves again.
            var first=ips.FirstOrDefault();
            return new ServerLocation(first is null?"Unknown":await FindAsync(first),first?.ToString());
        }catch(OperationCanceledException) when(!ct.IsCancellationRequested)
        {
            // Cancellation the caller did not request yields Unknown, while the caller's own
            // cancellation propagates.
            return new ServerLocation("Unknown",null);
        }
        catch(Exception ex) when(ex is System.Net.Sockets.SocketException or TimeoutException or IOException)
        {
            return new ServerLocation("Unknown",null);
        }
    }

    public static string Name(string code)
    {
        if(code=="All")return "All countries";
        if(code=="Local")return "Local connection";
        if(code=="Unknown")return "Unknown country";
        // RegionInfo throws ArgumentException for codes it does not recognise; XK gets a fixed
        // name and other codes are echoed back.
        try{return new System.Globalization.RegionInfo(code).EnglishName;}
        catch(ArgumentException){return code=="XK"?"Kosovo":code;}
    }
}
