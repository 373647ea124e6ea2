/*
 * Holds one service as a selectable tile, copying its id and name from the spec and parsing the
 * icon from path markup.
 */
using System.Windows.Media;
using VellaRen.Core;

namespace VellaRen.Desktop;

public sealed class ServiceTile : Observable
{
    bool selected;

    public string Id { get; }
    public string Name { get; }
    public Geometry Icon { get; }

    public bool Selected { get => selected; set { if (selected == value) return; selected = value; Changed(); } }

    public ServiceTile(ServiceSpec service, bool chosen, string icon)
    {
        Id = service.Id;
        Name = service.Name;
        selected = chosen;
        Icon = Geometry.Parse(icon);
        // Freezing makes the parsed geometry read-only and usable from any thread.
        Icon.Freeze();
    }
}
