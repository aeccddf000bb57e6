/*
 * Checks SurfaceSpec's slew step and its hinge geometry with worked numbers.
 */
using Brutal.Numerics;
using KSA;
using KSAero;
using Xunit;

namespace KSAero.Tests;

public class SurfaceSpecTests
{
    private static readonly SurfaceSpec Fin = new(SurfaceKind.Fin, double3.UnitX, double3.Zero, -45, 45, 30);

    [Fact]
    public void StepClampsTheCommandAndMovesAtMostTheRate()
    {
        // 30 deg/s over 0.1 s allows 3 deg.
        Assert.Equal(3, Fin.Step(0, 50, 0.1), 9);
        // 44 moving toward 50 stops at the 45 limit.
        Assert.Equal(45, Fin.Step(44, 50, 0.1), 9);
        // -90 clamps to -45, which is only 5 away from -40.
        Assert.Equal(-45, Fin.Step(-40, -90, 1), 9);
        // With no time elapsed there is no movement.
        Assert.Equal(10, Fin.Step(10, -50, 0), 9);
    }

    [Fact]
    public void HingeGeometryTurnsAboutThePivotInThePartAndVehicleFrames()
    {
        SurfaceSpec offset = new(SurfaceKind.Fin, new double3(0, 0, 2), new double3(1, 0, 0), -45, 45, 30);
        // The axis (0,0,2) acts as unit Z, so (2,0,0) turned 90 deg about the pivot (1,0,0) lands
        // at (1,1,0).
        Near(new double3(1, 1, 0), offset.TurnPoint(new double3(2, 0, 0), offset.Turn(90)));

        // The part's +X lies along the vehicle's -Z, so its fin turns vehicle +Y toward +X.
        doubleQuat yaw = doubleQuat.CreateFromAxisAngle(new double3(0, 1, 0), Math.PI / 2);
        Near(new double3(1, 0, 0), new double3(0, 1, 0).Transform(Fin.VehicleTurn(yaw, 90)));

        SurfaceSpec pivoted = new(SurfaceKind.Fin, double3.UnitX, new double3(1, 0, 0), -45, 45, 30);
        doubleQuat roll = doubleQuat.CreateFromAxisAngle(double3.UnitZ, Math.PI / 2);
        // (0,7,0) is (0,5,0) plus (0,2,0), which matches the pivot (1,0,0) stretched by (2,1,1)
        // and rolled a quarter turn about Z.
        Near(new double3(0, 7, 0), pivoted.PivotInVehicle(new double3(0, 5, 0), roll, new double3(2, 1, 1)));
    }

    private static void Near(double3 expected, double3 actual)
    {
        Assert.Equal(expected.X, actual.X, 9);
        Assert.Equal(expected.Y, actual.Y, 9);
        Assert.Equal(expected.Z, actual.Z, 9);
    }
}
