/*
 * Reads declaration files through SurfaceCatalog and checks the defaults, the per-source counts
 * and the exact refusal messages. It then checks how SurfaceMeshing sizes the aero mesh for a
 * requested panel density.
 */
using Brutal.Numerics;
using KSA.Aero;
using KSAero;
using Xunit;

namespace KSAero.Tests;

public class SurfaceCatalogTests
{
    [Fact]
    public void ReadAllKeepsValidDeclarationsAndNamesEachRefusalBySourceAndLine()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string a = Path.Combine(dir, "a.xml"), b = Path.Combine(dir, "b.xml"), d = Path.Combine(dir, "d.xml");
        File.WriteAllText(a, """
            <KSAeroSurfaces>
              <Fin><Subpart Id="fin"/></Fin>
              <Flap><Subpart Id="flap"/></Flap>
              <Fin MaxDeg="30" MinDeg="-10"><Axis Y="2"/><Subpart Id="tilted"/></Fin>
              <Fin><Axis/><Subpart Id="zero-axis"/></Fin>
              <Fin MaxDeg="wide"><Subpart Id="nan"/></Fin>
              <Aileron><Subpart Id="aileron"/></Aileron>
              <Fin MinDeg="0"><Subpart Id="one-sided"/></Fin>
              <Flap RateDegS="0"><Subpart Id="stuck"/></Flap>
              <Fin/>
              <Fin><Subpart/></Fin>
            </KSAeroSurfaces>
            """);
        // B redeclares fin, which A already owns, so only b-flap counts for B.
        File.WriteAllText(b, "<KSAeroSurfaces>\n<Flap><Subpart Id=\"fin\"/><Subpart Id=\"b-flap\"/></Flap>\n</KSAeroSurfaces>");
        File.WriteAllText(d, "<Surfaces/>");
        List<string> problems = [];
        Dictionary<string, int> counts = [];

        // Sources are read in the order given, and C's file does not exist.
        Dictionary<string, SurfaceSpec> table = SurfaceCatalog.ReadAll(
            [("A", a), ("B", b), ("C", Path.Combine(dir, "missing.xml")), ("D", d)], problems, counts);

        Assert.Equal(["b-flap", "fin", "flap", "tilted"], table.Keys.Order());
        SurfaceSpec fin = table["fin"], flap = table["flap"], tilted = table["tilted"];
        // Fin defaults: -45..45 deg at 30 deg/s about part X.
        Assert.Equal((SurfaceKind.Fin, -45.0, 45.0, 30.0, new double3(1, 0, 0)), (fin.Kind, fin.MinDeg, fin.MaxDeg, fin.RateDegS, fin.AxisPart));
        // Flap defaults: -60..30 deg at 30 deg/s, with a rest fold of 60, about part Z.
        Assert.Equal((SurfaceKind.Flap, -60.0, 30.0, 30.0, 60.0, new double3(0, 0, 1)),
            (flap.Kind, flap.MinDeg, flap.MaxDeg, flap.RateDegS, flap.RestFoldDeg, flap.AxisPart));
        // The axis given as Y="2" comes back at unit length.
        Assert.Equal((-10.0, 30.0, new double3(0, 1, 0)), (tilted.MinDeg, tilted.MaxDeg, tilted.AxisPart));
        // C is unreadable and gets no count; D has the wrong root and gets 0.
        Assert.Equal(new Dictionary<string, int> { ["A"] = 3, ["B"] = 1, ["D"] = 0 }, counts);
        // C's message follows A's seven and B's one; only its prefix is checked, not the text
        // after it.
        Assert.StartsWith("C: KSAeroSurfaces.xml could not be read: ", problems[8]);
        problems.RemoveAt(8);
        Assert.Equal([
            "A: <Fin> at line 5: <Axis> is zero",
            "A: <Fin> at line 6: MaxDeg=\"wide\" is not a number",
            "A: <Aileron> at line 7: not a surface kind KSAero knows (Fin, Flap)",
            "A: <Fin> at line 8: the rest pose (0) must lie inside the range (0..45 deg) and the rate (30 deg/s) be positive",
            "A: <Flap> at line 9: the rest pose (0) must lie inside the range (-60..30 deg) and the rate (0 deg/s) be positive",
            "A: <Fin> at line 10: lists no <Subpart Id=\"...\"/>",
            "A: <Fin> at line 11: a <Subpart> has no Id",
            "B: <Flap> at line 2: fin is already declared by A; that declaration stands",
            "D: KSAeroSurfaces.xml has no <KSAeroSurfaces> root",
        ], problems);
    }

    [Fact]
    public void FinerSettingsGrowTheCeilingWithTheSquareAndLeaveStockAlone()
    {
        // At or below 16 across, the stock sizing of 16 and 6000 stands.
        foreach (float across in new[] { 8f, 16f })
        {
            AeroPanelSizing stock = SurfaceMeshing.Settings(across).Sizing;
            Assert.Equal((16f, 6000), (stock.PanelsAcrossSection, stock.MaxPanelCount));
        }

        AeroPanelSizing finer = SurfaceMeshing.Settings(32).Sizing;
        // 32 across is double 16, so the ceiling grows by 2 squared: 6000 * 4 = 24000.
        Assert.Equal((32f, 24000), (finer.PanelsAcrossSection, finer.MaxPanelCount));
    }
}
