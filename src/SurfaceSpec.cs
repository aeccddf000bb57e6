/*
 * Describes one deployable hinge surface and does its geometry and rate limiting. Step moves a
 * current deflection toward a clamped command at no more than the rate. Turn and TurnPoint rotate
 * about the hinge in the part's template frame, while VehicleTurn and PivotInVehicle carry the
 * same hinge into the vehicle frame. One instance may be shared by several subparts, so changing
 * its settable limits or rate affects all of them.
 */
using System;
using Brutal.Numerics;
using KSA;

namespace KSAero;

/// <summary>
/// Which kind of deployable surface a spec describes. A fin deflects symmetrically about its
/// hinge; a flap rests at a fold angle and deflects from there.
/// </summary>
public enum SurfaceKind
{
    Fin,
    /// <summary>
    /// A flap's deflection is measured from its rest fold, so FoldDeg(0) returns RestFoldDeg; for a
    /// fin FoldDeg returns the deflection itself.
    /// </summary>
    Flap,
}

/// <summary>
/// One declared, deployable aerodynamic surface: its hinge axis and pivot in the part's
/// template frame, its travel limits and slew rate, and, for a flap, the fold angle it rests at.
/// </summary>
public sealed class SurfaceSpec
{
    /// <summary>Creates a spec; <paramref name="axisPart"/> is normalized.</summary>
    public SurfaceSpec(SurfaceKind kind, double3 axisPart, double3 pivotPart,
        double minDeg, double maxDeg, double rateDegS, double restFoldDeg = 0)
    {
        Kind = kind;
        // Turn builds its rotation from this axis, so it is normalized once here: (0, 2, 0) is
        // stored as (0, 1, 0).
        AxisPart = double3.Normalize(axisPart);
        PivotPart = pivotPart;
        // The limits are not checked here, but the catalog installs only specs whose range
        // strictly contains 0 and whose rate is positive.
        MinDeg = minDeg;
        MaxDeg = maxDeg;
        RateDegS = rateDegS;
        RestFoldDeg = restFoldDeg;
    }

    /// <summary>What this surface is: a fin or a flap (see <see cref="SurfaceKind"/>).</summary>
    public SurfaceKind Kind { get; }

    /// <summary>The hinge axis in the part's <em>template</em> frame, unit length.</summary>
    public double3 AxisPart { get; }

    /// <summary>A point on the hinge line, in the part's <em>template</em> frame.</summary>
    public double3 PivotPart { get; }

    /// <summary>The travel limit toward negative deflection, in degrees.</summary>
    public double MinDeg { get; set; }

    /// <summary>The travel limit toward positive deflection, in degrees.</summary>
    public double MaxDeg { get; set; }

    /// <summary>Maximum slew rate in degrees per second, applied by <see cref="Step"/>.</summary>
    public double RateDegS { get; set; }

    /// <summary>A flap's fold angle at zero deflection; zero for a fin.</summary>
    public double RestFoldDeg { get; }

    /// <summary>The fold angle (degrees) for a given deflection.</summary>
    public double FoldDeg(double deflectionDeg) => RestFoldDeg + deflectionDeg;

    /// <summary>The rotation about <see cref="AxisPart"/> that a <paramref name="deflectionDeg"/>
    /// request produces.</summary>
    public doubleQuat Turn(double deflectionDeg) =>
        doubleQuat.CreateFromAxisAngle(AxisPart, deflectionDeg * Math.PI / 180.0);

    /// <summary>The same turn about the hinge <em>line</em> (pivot + axis): a point at
    /// <paramref name="restPart"/> comes back swung by <paramref name="turn"/>.</summary>
    public double3 TurnPoint(double3 restPart, doubleQuat turn) =>
        PivotPart + Double3Ex.Transform(restPart - PivotPart, turn);

    /// <summary><see cref="Turn"/> conjugated by <paramref name="part2Vehicle"/>, the part's
    /// rotation in the vehicle frame.</summary>
    public doubleQuat VehicleTurn(doubleQuat part2Vehicle, double deflectionDeg) =>
        doubleQuat.Concatenate(doubleQuat.Concatenate(doubleQuat.Inverse(part2Vehicle), Turn(deflectionDeg)), part2Vehicle);

    /// <summary>Where the pivot lands in the vehicle frame, given the part's position, rotation
    /// and scale there. <paramref name="partScale"/> scales the offset <em>before</em> the
    /// rotation, so a scaled part's pivot lands at its scaled position.</summary>
    public double3 PivotInVehicle(double3 partPosVehicle, doubleQuat part2Vehicle, double3 partScale) =>
        partPosVehicle + Double3Ex.Transform(Scaled(PivotPart, partScale), part2Vehicle);

    /// <summary>A template-frame offset scaled per axis.</summary>
    public static double3 Scaled(double3 offset, double3 scale) =>
        new(offset.X * scale.X, offset.Y * scale.Y, offset.Z * scale.Z);

    /// <summary>Steps a deflection angle toward <paramref name="commandDeg"/> (clamped to the
    /// limits) by at most <c>RateDegS * dt</c>.</summary>
    public double Step(double currentDeg, double commandDeg, double dt)
    {
        // Take limits -45..45, rate 30 and dt 0.1. From current 0 with command 50, the target is
        // 45 and maxStep is 3, so the result is 3.
        double target = Math.Clamp(commandDeg, MinDeg, MaxDeg);
        // A zero dt gives a zero step, so the deflection holds where it is.
        double maxStep = RateDegS * dt;
        // Clamping the remaining difference, not the result, lands exactly on the target once it
        // is within one step. From 44 toward 45 the result is 45, with no overshoot.
        return currentDeg + Math.Clamp(target - currentDeg, -maxStep, maxStep);
    }

    /// <summary>A flap hinged about +Z through the origin, resting at
    /// <paramref name="restFoldDeg"/> and travelling from <c>-restFoldDeg</c> to
    /// <c>foldRangeDeg - restFoldDeg</c>.</summary>
    public static SurfaceSpec Flap(double foldRangeDeg, double restFoldDeg, double rateDegS) =>
        new(SurfaceKind.Flap, double3.UnitZ, double3.Zero,
            minDeg: -restFoldDeg, maxDeg: foldRangeDeg - restFoldDeg,
            rateDegS: rateDegS, restFoldDeg: restFoldDeg);
}
