/*
 * The mod's entry, which the game's code-mod loader finds and calls. Once the game has loaded, it
 * reads the surface declarations, patches the host calls that drive the surfaces, the aero panels,
 * the mesh density and the window, and offers the surfaces to the flight computer.
 */
using System.Reflection;
using HarmonyLib;
using KSA;
using KSA.Aero;
using StarMap.API;

namespace KSAero;

internal static class Info
{
    public const string Id = "KSAero";
}

public sealed class KSAeroMod : IStarMapMod
{
    private readonly Harmony _harmony = new(Info.Id);

    public bool ImmediateUnload => false;

    public void OnImmediateLoad() { }

    public void OnFullyLoaded()
    {
        SurfaceCatalog.LoadFromMods();
        _harmony.Patch(AccessTools.Method(typeof(Universe), nameof(Universe.Update)),
            postfix: new HarmonyMethod(typeof(SurfaceActuators), nameof(SurfaceActuators.Update)));
        _harmony.Patch(AccessTools.Method(typeof(Program), nameof(Program.DrawUi)),
            postfix: new HarmonyMethod(typeof(FinDebugWindow), nameof(FinDebugWindow.Draw)));
        _harmony.Patch(AccessTools.PropertyGetter(typeof(PartTree), nameof(PartTree.Aerodynamics)),
            prefix: new HarmonyMethod(typeof(AeroWaitMeter), nameof(AeroWaitMeter.Prefix)),
            postfix: new HarmonyMethod(typeof(AeroWaitMeter), nameof(AeroWaitMeter.Postfix)));
        MethodInfo gather = AccessTools.Method(typeof(AeroMeshSource), nameof(AeroMeshSource.Gather));
        _harmony.Patch(gather, prefix: new HarmonyMethod(typeof(SurfaceAeroPanels), nameof(SurfaceAeroPanels.GatherPrefix)),
            postfix: new HarmonyMethod(typeof(SurfaceAeroPanels), nameof(SurfaceAeroPanels.GatherPostfix)));
        _harmony.Patch(gather, postfix: new HarmonyMethod(typeof(SurfaceMeshing), nameof(SurfaceMeshing.GatherPostfix)));
        _harmony.Patch(AccessTools.Method(typeof(AeroMesh), nameof(AeroMesh.Build)),
            prefix: new HarmonyMethod(typeof(SurfaceMeshing), nameof(SurfaceMeshing.BuildPrefix)));
        AfcSurfaces.TryRegister();
    }

    /// <summary>Removes KSAero's patches, and only those.</summary>
    public void Unload() => _harmony.UnpatchAll(Info.Id);
}
