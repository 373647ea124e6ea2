// Builds assets/geo/country-ranges.bin.gz (the format CountryLookup.Load reads) and
// assets/geo/countries.json (the country codes the country filter offers) from the IPv4 and IPv6
// range CSVs of the npm package @ip-location-db/geo-whois-asn-country:
//   npm pack @ip-location-db/geo-whois-asn-country && tar xzf ip-location-db-geo-whois-asn-country-*.tgz
//   dotnet run tools/build-country-db.cs -- package assets/geo
#:property PublishAot=false
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;

var (source, target) = (args[0], args[1]);
var ranges = new List<(UInt128 Start, UInt128 End, string Code)>();
// IPv4 is mapped into IPv6 (::ffff:a.b.c.d), so both families share one number line.
foreach (var (file, offset) in new[] { ("geo-whois-asn-country-ipv4-num.csv", (UInt128)0xFFFF << 32), ("geo-whois-asn-country-ipv6-num.csv", UInt128.Zero) })
    foreach (var line in File.ReadLines(Path.Combine(source, file)))
    {
        var fields = line.Split(',');
        ranges.Add((UInt128.Parse(fields[0]) + offset, UInt128.Parse(fields[1]) + offset, fields[2]));
    }
// The lists nest smaller ranges inside larger ones: the innermost range wins where they overlap,
// so the result is sorted and without overlaps, and neighbouring ranges of one country are joined.
ranges.Sort((a, b) => a.Start != b.Start ? a.Start.CompareTo(b.Start) : b.End.CompareTo(a.End));
var merged = new List<(UInt128 Start, UInt128 End, string Code)>();
var open = new Stack<(UInt128 Start, UInt128 End, string Code)>();
var next = UInt128.Zero;
void Emit(UInt128 end, string code)
{
    if (next > end) return;
    if (merged.Count > 0 && merged[^1].Code == code && merged[^1].End + 1 == next) merged[^1] = (merged[^1].Start, end, code);
    else merged.Add((next, end, code));
    next = end + 1;
}
foreach (var range in ranges.Append((Start: UInt128.MaxValue, End: UInt128.MaxValue, Code: "")))
{
    while (open.Count > 0 && open.Peek().End < range.Start) { var closed = open.Pop(); Emit(closed.End, closed.Code); }
    if (open.Count > 0 && range.Start > 0) Emit(range.Start - 1, open.Peek().Code);
    if (next < range.Start) next = range.Start;
    open.Push(range);
}
Directory.CreateDirectory(target);
using (var output = new BinaryWriter(new GZipStream(File.Create(Path.Combine(target, "country-ranges.bin.gz")), CompressionLevel.SmallestSize)))
{
    output.Write(860308312u);
    output.Write(merged.Count);
    foreach (var (start, end, code) in merged)
    {
        // Each bound low half first, then high half.
        output.Write((ulong)start); output.Write((ulong)(start >> 64));
        output.Write((ulong)end); output.Write((ulong)(end >> 64));
        output.Write((byte)code[0]); output.Write((byte)code[1]);
    }
}
var countries = merged.Select(r => r.Code).Distinct().Order().ToDictionary(code => code, code =>
{
    try { return new RegionInfo(code).EnglishName; }
    catch (ArgumentException) { return code; }
});
File.WriteAllText(Path.Combine(target, "countries.json"), JsonSerializer.Serialize(countries, new JsonSerializerOptions { WriteIndented = true }) + "\n");
Console.WriteLine($"{merged.Count} ranges, {countries.Count} countries");
