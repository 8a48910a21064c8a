/*
 * Builds one identity string for the reusable tile index by feeding a fixed sequence of world
 * inputs into TerrainTileIdentity.Hash through a BinaryWriter. These inputs are mod and game
 * versions, save identity, seed and map geometry, the world config tree, raw worldgen assets, the
 * default rock, generator settings and Watersheds flags. It ends with terrain samples taken at
 * canary columns. Any change in the value or order of these writes changes the result.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Vintagestory.ServerMods.NoObf;

namespace RenraVo.Tiles;

// The reusable index must be rejected across a world reset, because an independent tile is exact
// only while every input to the procedural terrain still has the same meaning.
internal static class TerrainTileWorldIdentity
{
    public static string For(ICoreServerAPI api, TerrainSamplerMod mod, int cacheRevision, Func<int, int, TerrainColumnSample> sample)
    {
        var samplerVersion = api.ModLoader.GetMod("renravo")?.Info?.Version ?? "unknown";
        // An empty string means Watersheds is not loaded, while "unknown" means it is loaded but
        // reports no version.
        var watershedsVersion = mod.WatershedsLoaded ? api.ModLoader.GetMod("watersheds")?.Info?.Version ?? "unknown" : "";
        var landforms = Asset(api, "worldgen/landforms.json");
        var rockStrata = Asset(api, "worldgen/rockstrata.json");
        var provinces = Asset(api, "worldgen/geologicprovinces.json");
        var defaultRock = DefaultRock(api);
        // An empty string stands in when the generator substitution system is absent.
        var generators = api.ModLoader.GetModSystem<GenMapsSubstitutions.SamplerGenMaps>(true)?.Fingerprint() ?? "";
        // The version is read by reflection and becomes empty if the field is missing or not a
        // string.
        var gameVersion = typeof(GameVersion).GetField("OverallVersion")?.GetValue(null) as string ?? "";
        var world = api.WorldManager;
        // The canary columns are derived from the map centre, so their samples capture generator
        // output that no listed setting reveals.
        var canary = TerrainTileIdentity.CanaryColumns(world.MapSizeX / 2, world.MapSizeZ / 2, world.RegionSize, world.MapSizeX, world.MapSizeZ);
        return TerrainTileIdentity.Hash(writer =>
        {
            writer.Write("renravo-tiles");
            writer.Write(TerrainTileIdentity.AlgorithmRevision);
            writer.Write(TerrainTileCodec.FormatVersion);
            writer.Write(samplerVersion);
            writer.Write(gameVersion);
            // Seed alone and map size alone are both interchangeable between two saves:
            // the geometry and the noise depend on their combination and on the save identity.
            writer.Write(api.World.SavegameIdentifier ?? "");
            writer.Write(world.Seed);
            writer.Write(world.MapSizeX);
            writer.Write(world.MapSizeY);
            writer.Write(world.MapSizeZ);
            writer.Write(world.RegionSize);
            writer.Write(api.World.SeaLevel);
            WriteAttribute(writer, api.World.Config);
            // Each byte array is preceded by its length, because Write(byte[]) emits raw bytes
            // only. Without it, assets "ab"+"c" and "a"+"bc" would hash the same.
            writer.Write(landforms.Length);
            writer.Write(landforms);
            writer.Write(rockStrata.Length);
            writer.Write(rockStrata);
            writer.Write(provinces.Length);
            writer.Write(provinces);
            writer.Write(defaultRock);
            writer.Write(generators);
            WriteTerraGenConfig(writer);
            writer.Write(mod.WatershedsLoaded);
            writer.Write(mod.WatershedsDetailedSampling);
            writer.Write(watershedsVersion);
            writer.Write(cacheRevision);
            foreach (var (x, z) in canary) TerrainTileIdentity.WriteSample(writer, sample(x, z));
        });
    }

    /// <summary>
    /// A missing asset becomes an empty array, which is written as length 0 with no bytes.
    /// </summary>
    private static byte[] Asset(ICoreServerAPI api, string path)
        => api.Assets.TryGet(new AssetLocation("game", path), true)?.Data ?? [];

    private static string DefaultRock(ICoreServerAPI api)
    {
        var id = GlobalConfig.GetInstance(api)?.defaultRockId ?? 0;
        // An id of 0 or one outside the block list yields an empty code.
        return id > 0 && id < api.World.Blocks.Count ? api.World.Blocks[id]?.Code?.ToString() ?? "" : "";
    }

    /// <summary>
    /// Null is written as -1. Every other attribute starts with its type id, and trees write their
    /// count and then recurse into each child.
    /// </summary>
    private static void WriteAttribute(BinaryWriter writer, IAttribute? attribute)
    {
        if (attribute == null)
        {
            writer.Write(-1);
            return;
        }
        writer.Write(attribute.GetAttributeId());
        if (attribute is not ITreeAttribute tree)
        {
            attribute.ToBytes(writer);
            return;
        }
        writer.Write(tree.Count);
        // Keys are sorted ordinally, so the insertion order of the tree cannot alter the hash.
        foreach (var pair in tree.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            writer.Write(pair.Key);
            WriteAttribute(writer, pair.Value);
        }
    }

    // The public static primitive and string settings of the terrain generator, in a stable order.
    private static void WriteTerraGenConfig(BinaryWriter writer)
    {
        // Fields are ordered by name, because reflection does not promise a field order.
        foreach (var field in typeof(TerraGenConfig).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(field => field.FieldType.IsPrimitive || field.FieldType == typeof(string))
            .OrderBy(field => field.Name, StringComparer.Ordinal))
        {
            writer.Write(field.Name);
            // The invariant culture keeps numbers such as 0.5 from being written as "0,5" on some
            // machines.
            writer.Write(Convert.ToString(field.GetValue(null), CultureInfo.InvariantCulture) ?? "");
        }
    }
}
