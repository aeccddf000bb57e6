/*
 * Keeps per-part control-surface state and, once per tick, walks every vehicle in the loaded
 * system, slewing each surface toward its commanded angle and re-posing it only when the rounded
 * angle changes. Update measures simulated time, CollectSurfaces finds top-level surfaces, Step
 * slews through the surface's spec, and Pose moves the subparts, refreshes bounds and flags
 * colliders. State lives in a weak table keyed by part, and other code reads AppliedDeg through
 * StateOf to learn the pose actually shown. PoseMoving is exposed so geometry can be moved to home
 * and back without touching colliders or the pose counter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Brutal.Logging;
using Brutal.Numerics;

using KSA;
using KSA.Aero;

namespace KSAero;

/// <summary>
/// Poses moving control surfaces (hinged fins, clamshell TVC vanes) from the commanded angle: each tick the
/// pose slews toward the command, and a changed pose re-positions the moving subparts and marks their colliders.
/// </summary>
internal static class SurfaceActuators
{
    /// <summary>
    /// Surface state, keyed by the Part <i>reference</i>. Weak keys keep the lifetime identical to the Part:
    /// entries vanish with it and there is nothing to prune.
    /// </summary>
    private static readonly ConditionalWeakTable<KSA.Part, SurfaceState> States = new();

    /// <summary><see cref="Universe.GetElapsedSeconds"/> at the previous tick; NaN before the first tick.</summary>
    private static double _lastSimSeconds = double.NaN;

    /// <summary>Poses are rounded to this step, so a small slew does not re-pose every tick.</summary>
    private const double QuantumDeg = 0.1;

    /// <summary>Poses applied, for the diagnostics window.</summary>
    internal static int PoseCount;

    /// <summary>Per-surface state bag, reached via <see cref="StateOf"/>; lives exactly as long as its Part.</summary>
    internal sealed class SurfaceState
    {
        /// <summary>Commanded angle, degrees.</summary>
        public float CommandDeg;

        /// <summary>Slew-limited pose the tick drives toward <see cref="CommandDeg"/>.</summary>
        public double CurrentDeg;

        /// <summary>Rounded angle last posed; 0 is the home pose.</summary>
        public double AppliedDeg;
    }

    /// <summary>Returns the surface's state bag, creating it on first use.</summary>
    internal static SurfaceState StateOf(KSA.Part surface) => States.GetValue(surface, _ => new SurfaceState());

    // ---- identification ---------------------------------------------------

    /// <summary>A subpart whose own part id is a moving-control-surface subpart.</summary>
    internal static bool IsMoving(KSA.Part part) => part.IsSubPart && SurfaceSpecs.ByMovingSubpart.ContainsKey(part.Template.Id);

    /// <summary>The surface spec of a top-level part, from the first of its subparts that has one; null for subparts.</summary>
    internal static SurfaceSpec SpecOf(KSA.Part part)
    {
        // Only the top-level part counts as the surface, so its subparts are never counted a
        // second time.
        if (part.IsSubPart) return null;

        // The first subpart with a spec wins; later subparts are not consulted.
        foreach (var sub in part.SubParts)
        {
            var spec = SurfaceSpecs.Of(sub.Template.Id);
            if (spec != null) return spec;
        }

        return null;
    }

    /// <summary>Whether the part is a moving control surface (top level only, never its subparts).</summary>
    internal static bool IsSurface(KSA.Part part) => SpecOf(part) != null;

    /// <summary>Fills <paramref name="into"/> with the surfaces among one vehicle's parts.</summary>
    internal static void CollectSurfaces(KSA.Vehicle vehicle, List<KSA.Part> into)
    {
        into.Clear();
        // A missing or disposed part tree leaves the already-cleared list empty.
        if (vehicle.Parts is not { IsDisposed: false } partTree) return;

        var parts = partTree.Parts;
        for (var i = 0; i < parts.Length; i++)
            if (IsSurface(parts[i])) into.Add(parts[i]);
    }

    // ---- the tick ------------------------------------------------------------

    /// <summary>Cached collection so a steady tick allocates nothing.</summary>
    private static readonly List<KSA.Part> Scratch = new();

    /// <summary>One tick: scan every vehicle of the current system and advance/pose its surfaces.</summary>
    internal static void Update()
    {
        // Simulated time since the previous tick, clamped to [0, 1] s; zero on the first tick.
        double now = Universe.GetElapsedSeconds();
        // Example: previous tick at 10.0 s and now 12.5 s gives 1.0 s after clamping, while a
        // clock that went backwards gives 0, so a long pause never produces one large slew.
        double dtSec = double.IsNaN(_lastSimSeconds) ? 0.0 : Math.Clamp(now - _lastSimSeconds, 0.0, 1.0);
        _lastSimSeconds = now;

        // The timestamp is stored before this early return, so ticks without a system still move
        // the reference time forward.
        if (Universe.CurrentSystem == null) return; // no system loaded

        foreach (var vehicle in Universe.CurrentSystem.All.OfType<KSA.Vehicle>())
        {
            if (vehicle.IsDisposed) continue;

            CollectSurfaces(vehicle, Scratch);
            for (var i = 0; i < Scratch.Count; i++) Step(Scratch[i], dtSec);
        }

        // Cleared after use so the static list holds no parts between ticks.
        Scratch.Clear();
    }

    /// <summary>Advances one surface's slew and, when the rounded pose changes, re-poses it and marks the colliders.</summary>
    private static void Step(KSA.Part surface, double dt)
    {
        var spec = SpecOf(surface);
        if (spec == null) return;

        var state = StateOf(surface);
        // CurrentDeg keeps full precision and only the posed angle is rounded, so a slow slew
        // still builds up across ticks.
        state.CurrentDeg = spec.Step(state.CurrentDeg, state.CommandDeg, dt);

        // Example: CurrentDeg 3.04 is 30.4 steps, which rounds to 30, giving 3.0; if AppliedDeg is
        // already 3.0, nothing is redone.
        var rounded = Math.Round(state.CurrentDeg / QuantumDeg) * QuantumDeg;
        if (rounded == state.AppliedDeg) return; // no pose change, no collider rebake wasted

        state.AppliedDeg = rounded;
        Pose(surface, rounded);
    }

    /// <summary>
    /// Re-poses the moving subparts, updates the surface's bounds and marks every collider of its subtree for update.
    /// </summary>
    private static void Pose(KSA.Part surface, double deflectionDeg)
    {
        // Subparts move first, so the bounds update below runs against the new transforms.
        PoseMoving(surface, deflectionDeg);

        surface.UpdateBounds();

        var colliders = surface.SubtreeModules.Get<ColliderModule>();
        // Every collider in the surface's subtree is flagged, not only those on moving subparts.
        for (var i = 0; i < colliders.Length; i++) colliders[i].NeedsColliderUpdate = true;

        PoseCount++;
    }

    /// <summary>
    /// Sets the moving subparts' own transforms, derived from their home pose turned by the deflection.
    /// Colliders are not marked here; <see cref="Pose"/> does that.
    /// </summary>
    internal static void PoseMoving(KSA.Part surface, double deflectionDeg)
    {
        var spec = SpecOf(surface);
        if (spec == null) return;

        // One turn is computed and shared, so every moving subpart rotates by the same amount.
        var turn = spec.Turn(deflectionDeg);
        foreach (var sub in surface.SubParts)
        {
            if (!SurfaceSpecs.ByMovingSubpart.ContainsKey(sub.Template.Id)) continue;

            // Both values are rebuilt from the Safe home-pose fields rather than the current ones,
            // so repeated calls do not compound.
            sub.PositionParentAsmb = spec.TurnPoint(sub.PositionParentAsmbSafe, turn);
            sub.Asmb2ParentAsmb = doubleQuat.Concatenate(sub.Asmb2ParentAsmbSafe, turn);
        }
    }
}
