using System.Collections.Generic;

namespace Konverter;

/// <summary>A point, mm.</summary>
public sealed record Pt(double X, double Y);

/// <summary>What the service read of the panel: its holes and grooves.</summary>
public sealed class Panel
{
    public List<Hole> Holes { get; set; } = [];
    public List<Groove> Grooves { get; set; } = [];
}

/// <summary>The machine's tool table: tool number → diameter, mm.</summary>
public sealed class ToolSet : Dictionary<int, double>;
