/*
 * Immutable records that pair a value with its display label for selection lists; CountryOption
 * derives its label from the code.
 */
using VellaRen.Core;

namespace VellaRen.Desktop;

public sealed record CountryOption(string Code)
{
    public string Label => CountryLookup.Name(Code);
}
public sealed record SortOption(ResultSort Sort, string Label);
public sealed record LimitOption(double Value, string Label);
public sealed record MethodOption(ConnectionMethod Method, string Label) { public override string ToString() => Label; }
