// Stands in for Vintage Story's API (Vintagestory.API.Common.Entities): where an entity stands.
namespace Vintagestory.API.Common.Entities;

/// <summary>A position in the world, in blocks.</summary>
public class EntityPos
{
    public EntityPos() { }

    public EntityPos(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
}
