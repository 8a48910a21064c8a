using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.ServerMods.NoObf;

namespace RenraVo.GenMapsSubstitutions;

/// <summary>
/// The sampler's own landforms, read from the world's landforms file rather than taken from the game's
/// world generator, so its landform copy and the column heights have them whatever the game has done
/// with its own.
/// </summary>
public static class NoiseLandforms
{
    /// <summary>The landforms, or null until they are loaded or when the file could not be read.</summary>
    public static LandformsWorldProperty? LandformsProperty { get; private set; }

    /// <summary>
    /// Loads game:worldgen/landforms.json. Variants are indexed in file order and their mutations after
    /// them, parent by parent, which is the index a landform map holds.
    /// </summary>
    public static void LoadLandforms(ICoreServerAPI api)
    {
        var property = api.Assets.TryGet(new AssetLocation("game", "worldgen/landforms.json"))?.ToObject<LandformsWorldProperty>();
        if (property?.Variants == null || property.Variants.Length == 0)
        {
            LandformsProperty = null;
            api.Logger.Warning("RenraVo: worldgen/landforms.json could not be read, so the sampler has no landforms of its own.");
            return;
        }
        var byIndex = new List<LandformVariant>(property.Variants);
        for (var i = 0; i < property.Variants.Length; i++) property.Variants[i].index = i;
        foreach (var variant in property.Variants)
            foreach (var mutation in variant.Mutations ?? [])
            {
                mutation.index = byIndex.Count;
                byIndex.Add(mutation);
            }
        property.LandFormsByIndex = byIndex.ToArray();
        LandformsProperty = property;
    }
}
