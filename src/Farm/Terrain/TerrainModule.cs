using BepInEx.Configuration;

namespace Meldador.Farm.Terrain;

/// <summary>
/// The terrain part of Farm. The first commit holds no terrain behaviour (only its section names
/// in Shared.cs), so there is nothing to bind or run yet.
/// </summary>
internal static class TerrainModule
{
    public static void Init(ConfigFile config, ServerSync sync) { }

    public static void Update() { }
}
