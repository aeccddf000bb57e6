/*
 * Drives KSAero through the flight computer's provider table: it lists a vehicle's surfaces with
 * their limits and rates, commands one and reads it back, and poses a blade's panels.
 */
using AdvancedFlightComputer.Features.AeroControl;
using KSA;
using Xunit;

namespace KSAero.Tests;

public class AfcTests
{
    [Fact]
    public void TheFlightComputerCollectsCommandsReadsAndPosesTheSurfaces()
    {
        Dictionary<string, ControlSurfaces.Provider> providers = ControlSurfaces.Providers; // the flight computer is loaded
        using Game game = new();
        Part fin = Game.Surface("KSAero_Subpart_FinBlade2m").Surface, flap = Game.Surface("FlapWorks_Flap", height: 1.5).Surface;
        game.Vehicle.Parts.Add(fin);
        game.Vehicle.Parts.Add(flap);
        Assert.Contains("[Info] [KSAero] Fins and flaps registered with AdvancedFlightComputer's aero controller.", game.Log.ToString());
        ControlSurfaces.Provider afc = providers["KSAero"];

        Assert.Equal([(fin, "Surface #1", -45, 45, 30), (flap, "Surface #2", -10, 30, 15)], afc.Collect(game.Vehicle));

        afc.Command(flap, 20);
        Universe.Update(1);
        // The flap slews at 15 deg/s, so one second from 0 reaches 15, short of the commanded 20.
        Assert.Equal(15, afc.Current(flap), 9);

        // Poser is curried: first the vehicle and part, then the aerodynamics, then the angle in
        // degrees.
        Action<double> pose = afc.Poser(game.Vehicle, fin)(game.Vehicle.Parts.Aerodynamics);
        pose(30);
        LoadedModTests.AssertPanelsTurned(game.Vehicle.Parts.Aerodynamics.Mesh, 0, 30);
    }
}
