using Brutal.Numerics;
using KSA;
using StarMap;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KSAero.Tests;

/// <summary>
/// A game as the host sets it up: KSAero's own mod folder and another mod's, each a temporary
/// folder, a controlled vehicle in the current system, and the loader starting the mods. The log
/// goes to <see cref="Log"/>.
/// </summary>
internal sealed class Game : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    public readonly StringWriter Log = new();
    public readonly Vehicle Vehicle = new();

    public Game()
    {
        Console.SetOut(Log);
        string ksaero = Directory.CreateTempSubdirectory().FullName, other = Directory.CreateTempSubdirectory().FullName;
        foreach (string file in new[] { "mod.toml", "KSAeroSurfaces.xml" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(ksaero, file));
        File.WriteAllText(Path.Combine(other, "mod.toml"), "name = \"FlapWorks\"");
        File.WriteAllText(Path.Combine(other, "KSAeroSurfaces.xml"), """
            <KSAeroSurfaces>
              <Flap FoldRangeDeg="40" RestFoldDeg="10" RateDegS="15"><Subpart Id="FlapWorks_Flap"/></Flap>
              <Fin MaxDeg="lots"><Subpart Id="FlapWorks_Canard"/></Fin>
            </KSAeroSurfaces>
            """);
        ModLibrary.Manifest.Mods.Clear();
        ModLibrary.Add(ksaero);
        ModLibrary.Add(other);
        Universe.CurrentSystem = new CelestialSystem();
        Universe.CurrentSystem.All.Add(Vehicle);
        KSA.Program.ControlledVehicle = Vehicle;
        // The temporary folder holds no KSAero.dll: the loader finds this test's own reference, loaded here.
        _ = typeof(KSAeroMod).Assembly;
        ModLoader.LoadAll();
        ModLoader.FullyLoaded();
        Universe.Update(0); // the actuators' clock starts here
    }

    /// <summary>A surface at <paramref name="height"/> whose blade, 1 x 0.8 x 0.04, sits <paramref name="lift"/> off its hinge.</summary>
    public static (Part Surface, Part Blade) Surface(string bladeId, double height = -1.5, double lift = 0)
    {
        Part surface = new(new PartTemplate { Id = "Surface", DisplayName = "Surface" }, new double3(0.5, height, 0), doubleQuat.Identity);
        Part blade = Box(bladeId, new double3(0.5, lift, 0), 1, 0.8f, 0.04f);
        surface.AddSubPart(blade);
        return (surface, blade);
    }

    public static Part Box(string id, double3 at, float x, float y, float z)
    {
        Part part = new(new PartTemplate { Id = id, DisplayName = id }, at, doubleQuat.Identity);
        part.Modules.Add(new ColliderModule { ShapeTemplate = new BoxColliderTemplate { LengthX = x, LengthY = y, LengthZ = z } });
        return part;
    }

    public void Dispose()
    {
        ModLoader.UnloadAll();
        Console.SetOut(_console);
    }
}
