/*
 * Runs the loaded KSAero mod inside a Game and checks its effects in the host: catalog loading and
 * warnings, actuators slewing and reposing blade subparts, mesh panels turning with the blade, a
 * finer aero mesh for vehicles carrying a surface, the control window, and the aero wait meter.
 */
using System.Numerics;
using BepuUtilities;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using KSA.Aero;
using KSAero;
using Xunit;

namespace KSAero.Tests;

public class LoadedModTests
{
    private const string Blade = "KSAero_Subpart_FinBlade1m";

    [Fact]
    public void StartInstallsEveryModsDeclarationsAndWarnsOfABadOne()
    {
        Part fin;
        using (Game game = new())
        {
            Assert.Contains("[Warning] [KSAero] FlapWorks: <Fin> at line 3: MaxDeg=\"lots\" is not a number", game.Log.ToString());
            // The refused FlapWorks canard is not counted, which leaves only its flap.
            Assert.Contains("[Info] [KSAero] 5 surface subparts declared (KSAero 4, FlapWorks 1).", game.Log.ToString());
            Assert.Equal(SurfaceKind.Fin, SurfaceSpecs.Of("KSAero_Subpart_FinBladeLook3m").Kind);
            Assert.Equal(SurfaceKind.Flap, SurfaceSpecs.Of("FlapWorks_Flap").Kind);
            fin = Game.Surface(Blade).Surface;
            game.Vehicle.Parts.Add(fin);
        }

        // Unloaded, the mod no longer drives the surfaces.
        SurfaceActuators.StateOf(fin).CommandDeg = 10;
        Universe.Update(0.5);
        Assert.Equal(0, SurfaceActuators.StateOf(fin).CurrentDeg);
    }

    [Fact]
    public void ACommandedSurfaceSlewsAtItsRateToItsLimitTurningItsBladeAboutTheHinge()
    {
        using Game game = new();
        (Part fin, Part blade) = Game.Surface(Blade, lift: 0.2);
        game.Vehicle.Parts.Add(fin);
        ColliderModule collider = blade.Modules.Get<ColliderModule>()[0];

        // 50 lies beyond the fin's 45 deg limit.
        SurfaceActuators.StateOf(fin).CommandDeg = 50;
        Universe.Update(0.5);
        // 30 deg/s for 0.5 s gives 15 deg.
        Assert.Equal(15, SurfaceActuators.StateOf(fin).CurrentDeg, 9);
        Assert.True(collider.NeedsColliderUpdate);
        double3 at = blade.PositionParentAsmb;
        // The blade's 0.2 lift off the hinge turns by 15 deg (pi/12) about X, so it lands at 0.2
        // cos and 0.2 sin of that angle in Y and Z.
        Assert.Equal(0.2 * Math.Cos(Math.PI / 12), at.Y, 9);
        Assert.Equal(0.2 * Math.Sin(Math.PI / 12), at.Z, 9);
        Assert.Equal(doubleQuat.CreateFromAxisAngle(double3.UnitX, Math.PI / 12).W, blade.Asmb2ParentAsmb.W, 9);

        // Cleared so that the next assertion shows a fresh pose.
        collider.NeedsColliderUpdate = false;
        int poses = SurfaceActuators.PoseCount;
        Universe.Update(1);
        Universe.Update(1);
        Assert.Equal(45, SurfaceActuators.StateOf(fin).CurrentDeg, 9);
        // The first second moves the fin from 15 to 45, clamped at the limit; the second finds it
        // already at 45 and poses nothing, so the count rises by one.
        Assert.Equal(poses + 1, SurfaceActuators.PoseCount);
        Assert.True(collider.NeedsColliderUpdate);
    }

    [Fact]
    public void TheBladesPanelsTurnWithItAlsoWhenTheMeshIsBuiltWhileItIsDeflected()
    {
        using Game game = new();
        (Part fin, _) = Game.Surface(Blade);
        // Added before the fin, so the fin's blade is the second box gathered, shape 1.
        game.Vehicle.Parts.Add(Game.Box("Body", new double3(0, 0, 0), 1, 4, 1));
        game.Vehicle.Parts.Add(fin);
        AeroSurfaceFlow flow = game.Vehicle.Parts.Aerodynamics.GetSurfaceFlow();

        SurfaceActuators.StateOf(fin).CommandDeg = 10;
        Universe.Update(1);
        AeroMesh mesh = game.Vehicle.Parts.Aerodynamics.Mesh;
        AssertPanelsTurned(mesh, 1, 10);
        AeroSurface surface = mesh.Surface;
        int lane = Vector<float>.Count, solids = surface.Solids.Count, sheets = surface.Sheets.Count;
        for (int i = 0; i < sheets; i++)
        {
            Vector3Wide.ReadSlot(ref surface.Sheets.Centroids[i / lane], i % lane, out Vector3 centroid);
            // Each sheet has two flow centroids, at solids + i and at solids + sheets + i, and
            // both match the posed centroid.
            Assert.Equal((centroid, centroid), (flow.Centroid(solids + i), flow.Centroid(solids + sheets + i)));
        }

        // Adding a part yields a new mesh while the fin sits at 10 deg, and its panels must still
        // come out turned.
        game.Vehicle.Parts.Add(Game.Box("Nose", new double3(0, 2.5, 0), 1, 1, 1));
        AssertPanelsTurned(game.Vehicle.Parts.Aerodynamics.Mesh, 1, 10);
    }

    /// <summary>The sheet panels cut from the <paramref name="shape"/>th box gathered, facing along Z at home, are turned by <paramref name="deg"/>.</summary>
    internal static void AssertPanelsTurned(AeroMesh mesh, int shape, double deg)
    {
        // Requires at least one panel from the shape, so an empty cut cannot pass.
        Assert.Contains(shape, mesh.SheetPanels);
        for (int i = 0; i < mesh.SheetPanels.Length; i++)
        {
            if (mesh.SheetPanels[i] != shape) continue;
            Vector3Wide.ReadSlot(ref mesh.Surface.Sheets.Normals[i / Vector<float>.Count], i % Vector<float>.Count, out Vector3 normal);
            // Only the angle from Z is checked, to five places, so either turn direction passes.
            Assert.Equal(Math.Cos(deg * Math.PI / 180), Vector3.Dot(normal, Vector3.UnitZ), 5);
        }
    }

    [Fact]
    public void AVehicleCarryingASurfaceGetsTheFinerMesh()
    {
        using Game game = new();
        game.Vehicle.Parts.Add(Game.Surface(Blade).Surface);
        Vehicle plain = new();
        // This vehicle sits outside the game and its blade id is not declared by KSAero, so it
        // gets the stock mesh.
        plain.Parts.Add(Game.Surface("Plain_Blade").Surface);

        AeroMesh finer = game.Vehicle.Parts.Aerodynamics.Mesh, stock = plain.Parts.Aerodynamics.Mesh;

        Assert.Equal(stock.PanelWidth / 2, finer.PanelWidth);
        // Halving the panel width quadruples the number of sheet panels.
        Assert.Equal(4 * stock.SheetPanels.Length, finer.SheetPanels.Length);
    }

    [Fact]
    public void TheWindowSetsCommandsAndLimitsAndLogsAFailingFrameOnce()
    {
        using Game game = new();
        Part fin = Game.Surface(Blade).Surface, flap = Game.Surface("FlapWorks_Flap").Surface;
        game.Vehicle.Parts.Add(fin);
        game.Vehicle.Parts.Add(flap);
        SurfaceSpec finSpec = SurfaceSpecs.Of(Blade), flapSpec = SurfaceSpecs.Of("FlapWorks_Flap");

        // These drags take effect in the frame drawn next.
        ImGui.Drag("All surfaces", 25);
        ImGui.Drag("Fin max deflection", 20);
        ImGui.Drag("Fin rate", 90);
        ImGui.Drag("Flap rate", 5);
        KSA.Program.DrawUi(0);
        Assert.Contains("=== KSAero control surfaces ===", ImGui.FrameText);
        Assert.Equal((25f, 25f), (SurfaceActuators.StateOf(fin).CommandDeg, SurfaceActuators.StateOf(flap).CommandDeg));
        // Setting the fin's maximum to 20 also moves its minimum to -20.
        Assert.Equal((-20.0, 20.0, 90.0, 5.0), (finSpec.MinDeg, finSpec.MaxDeg, finSpec.RateDegS, flapSpec.RateDegS));

        // The flap is the second surface listed, so only its row changes.
        ImGui.Drag("Flap 2", -5);
        KSA.Program.DrawUi(0);
        Assert.Equal((25f, -5f), (SurfaceActuators.StateOf(fin).CommandDeg, SurfaceActuators.StateOf(flap).CommandDeg));

        ImGui.Click("Zero all");
        KSA.Program.DrawUi(0);
        Assert.Equal((0f, 0f), (SurfaceActuators.StateOf(fin).CommandDeg, SurfaceActuators.StateOf(flap).CommandDeg));

        // A surface part without a template fails its row on every frame.
        Part broken = new(null, new double3(0, 1, 0), doubleQuat.Identity);
        broken.AddSubPart(Game.Box(Blade, new double3(0.5, 0, 0), 1, 0.8f, 0.04f));
        game.Vehicle.Parts.Add(broken);
        KSA.Program.DrawUi(0);
        KSA.Program.DrawUi(0);
        // Two failing frames produce one log line.
        Assert.Single(game.Log.ToString().Split('\n'), line => line.Contains("Control surface window failed (logged once)"));
    }

    [Fact]
    public void TheWaitMeterHandsOverWhatItRecordedOnce()
    {
        using Game game = new();
        game.Vehicle.Parts.Add(Game.Surface(Blade).Surface);
        // Reading Aerodynamics builds the mesh, which is the wait the meter records.
        _ = game.Vehicle.Parts.Aerodynamics;

        AeroWaitMeter.Window taken = AeroWaitMeter.Take(game.Vehicle.Parts);
        Assert.Equal(1, taken.Count);
        // With a single record, the maximum equals the total.
        Assert.True(taken.TotalMs >= 0.05 && taken.MaxMs == taken.TotalMs);
        // Take empties the meter, so a second call finds nothing.
        Assert.Equal(0, AeroWaitMeter.Take(game.Vehicle.Parts).Count);
    }
}
