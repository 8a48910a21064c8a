using System.Reflection;
using Vintagestory.API.Server;

namespace RenraVo;

// IWorldManagerAPI exposes two seeds. `Seed` is the one that named the world, which can differ from the
// seed the large-scale gen layers were actually built with when a save came from a different generator
// configuration. The terrain itself comes entirely from SeedWorldgen, so that is the one that must agree
// with the client's. Read it reflectively: referring to the member by name compiles fine but throws
// MissingMethodException on a build without it.
internal static class WorldgenSeed
{
    /// <summary>
    /// Looked up once per process; this is null on an API build without the property, and Of then
    /// falls back to Seed.
    /// </summary>
    private static readonly PropertyInfo? SeedWorldgen =
        typeof(IWorldManagerAPI).GetProperty("SeedWorldgen", BindingFlags.Instance | BindingFlags.Public);

    public static int Of(IWorldManagerAPI world)
    {
        // The int pattern also rejects a null result.
        if (SeedWorldgen?.GetValue(world) is int seed) return seed;
        return world.Seed;   // on a build without it, where there was only one
    }
}
