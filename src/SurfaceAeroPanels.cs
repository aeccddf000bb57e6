/*
 * Gives each moving control surface its own aero-mesh panels and re-poses them at the surface's
 * applied angle. GatherPrefix and GatherPostfix bracket the mesh gathering: deflected subparts go
 * to the home pose and back, and the __state list records which parts were moved. Apply builds,
 * once per mesh, a map from each surface's moving box colliders to the panels each box selects. It
 * then poses only the entries whose angle changed since the last call.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;

using Brutal.Numerics;

using KSA;
using KSA.Aero;

using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace KSAero;

/// <summary>
/// Aero panels for posed control surfaces: the mesh's own panels do not deflect, so each hinged fin or
/// thrust-vectoring clamshell owns the panels inside its moving boxes, posed at its current angle.
/// </summary>
internal static class SurfaceAeroPanels
{
    /// <summary>
    /// A class wrapper, so the array can be a ConditionalWeakTable value.
    /// </summary>
    private sealed class MeshSurfaces
    {
        public readonly Entry[] Entries;
        public MeshSurfaces(Entry[] entries) => Entries = entries;
    }

    /// <summary>
    /// One moving box of one surface with its selected panels; a surface with several moving boxes
    /// has several entries.
    /// </summary>
    private sealed class Entry
    {
        public readonly KSA.Part Surface;
        public readonly FinPanelSet Panels;
        public readonly MovingBox Box;
        /// <summary>
        /// Starts at 0, the home pose, so a surface that never deflects is never posed.
        /// </summary>
        public double PosedDeg;

        public Entry(KSA.Part surface, FinPanelSet panels, MovingBox box)
        {
            Surface = surface;
            Panels = panels;
            Box = box;
        }
    }

    /// <summary>Panel maps keyed by the aero mesh.</summary>
    private static readonly ConditionalWeakTable<AeroMesh, MeshSurfaces> Maps = new();

    /// <summary>Number of surfaces and panels mapped for a mesh, for diagnostics.</summary>
    internal static (int Surfaces, int Panels) Describe(AeroMesh mesh)
    {
        if (!Maps.TryGetValue(mesh, out var map)) return (0, 0);

        var panels = 0;
        var surfaces = new HashSet<KSA.Part>();
        // Entries are per box, so a HashSet counts each surface once. Example: a fin with two
        // boxes of 6 and 4 panels reports (1, 10).
        foreach (var entry in map.Entries) { panels += entry.Panels.PanelCount; surfaces.Add(entry.Surface); }
        return (surfaces.Count, panels);
    }

    /// <summary>
    /// One list per thread, since Build can run on several threads.
    /// </summary>
    [ThreadStatic] private static List<KSA.Part> _scratch;

    /// <summary>
    /// Returns every deflected surface of the tree to its home pose, so what follows reads undeflected geometry;
    /// the parts moved here are handed to <see cref="GatherPostfix"/>.
    /// </summary>
    internal static void GatherPrefix(PartTree tree, out List<KSA.Part> __state)
    {
        // Stays null unless some surface is deflected, so an undeflected tree allocates nothing
        // and the postfix returns at once.
        __state = null;

        var parts = tree.Parts;
        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            if (!SurfaceActuators.IsSurface(part) || SurfaceActuators.StateOf(part).AppliedDeg == 0.0) continue; // the home pose

            // Only subpart transforms go home; AppliedDeg is untouched, so the postfix can read it
            // to restore the pose.
            SurfaceActuators.PoseMoving(part, 0.0);
            (__state ??= new List<KSA.Part>()).Add(part);
        }
    }

    /// <summary>Puts each deflected pose back.</summary>
    internal static void GatherPostfix(List<KSA.Part> __state)
    {
        if (__state == null) return;
        foreach (var part in __state) SurfaceActuators.PoseMoving(part, SurfaceActuators.StateOf(part).AppliedDeg);
    }

    /// <summary>
    /// Brings every surface's panels up to its posed angle, building the mesh's map on first use.
    /// Panels whose surface has not changed angle are left alone.
    /// </summary>
    internal static void Apply(PartTree tree, Aerodynamics? aerodynamics)
    {
        // Trees without aerodynamics, a mesh or any sheets are left alone.
        if (aerodynamics?.Mesh is not { Surface.Sheets.Count: > 0 } mesh) return;

        if (!Maps.TryGetValue(mesh, out var map))
        {
            // GetValue, because another thread can have populated the slot before this one gets there.
            var built = Build(tree, mesh);
            // If two threads race, one built map is discarded and both use the stored one.
            map = Maps.GetValue(mesh, _ => built);
        }

        // A tree without surfaces caches an empty map, so later calls stop here.
        if (map.Entries.Length == 0) return;

        lock (map) // the map's entries may be posed from more than one thread
        {
            // The flow is fetched at most once and only when some entry needs posing; the null
            // placeholder is never read before haveFlow is set.
            AeroSurfaceFlow flow = null!;
            var haveFlow = false;
            foreach (var entry in map.Entries)
            {
                var deg = SurfaceActuators.StateOf(entry.Surface).AppliedDeg;
                // Entries without panels never update PosedDeg, so this test repeats for them on
                // every call.
                if (deg == entry.PosedDeg || entry.Panels.PanelCount == 0) continue;

                if (!haveFlow) { flow = aerodynamics.GetSurfaceFlow(); haveFlow = true; }
                entry.Panels.Pose(mesh.Surface, flow, entry.Box.Hinge, entry.Box.VehicleTurn(deg));
                entry.PosedDeg = deg;
            }
        }
    }

    /// <summary>
    /// The box colliders of one surface's moving subparts, everything in vehicle coordinates at the home pose.
    /// Reads only home-pose quantities, so the current deflection does not matter.
    /// </summary>
    internal static List<MovingBox> MovingBoxes(KSA.Part surface)
    {
        var boxes = new List<MovingBox>();
        var spec = SurfaceActuators.SpecOf(surface);
        if (spec == null) return boxes; // not a surface

        var part2Veh = surface.Asmb2VehicleAsmb;
        var scale = surface.Scale;
        // The spec places the pivot from the surface's vehicle position, rotation and scale.
        var pivot = spec.PivotInVehicle(surface.PositionVehicleAsmb, part2Veh, scale);

        foreach (var sub in surface.SubParts)
        {
            if (!SurfaceActuators.IsMoving(sub)) continue;
            foreach (var collider in sub.Modules.Get<ColliderModule>())
            {
                if (collider.ShapeTemplate is not BoxColliderTemplate box) continue;

                // The subpart's home rotation combined with the part's rotation maps subpart axes
                // to vehicle axes; the scaled subpart offset places its origin, and the collider
                // offset then gives the box center.
                var asmb2Veh = doubleQuat.Concatenate(sub.Asmb2ParentAsmbSafe, part2Veh);
                var subOriginVeh = surface.PositionVehicleAsmb + KSA.Double3Ex.Transform(SurfaceSpec.Scaled(sub.PositionParentAsmbSafe, scale), part2Veh);
                var colliderVeh = subOriginVeh + KSA.Double3Ex.Transform(collider.PositionPartAsmb, asmb2Veh);
                var rotation = doubleQuat.Concatenate(collider.Collider2PartAsmb, asmb2Veh);
                var colliderScale = collider.Scale;
                // Box lengths are full widths, so each half extent is half the length times the
                // collider scale; e.g. LengthX 2 at scale 1.5 gives 1.5.
                var halfExtents = new Vector3((float)(0.5 * box.LengthX * colliderScale),
                    (float)(0.5 * box.LengthY * colliderScale),
                    (float)(0.5 * box.LengthZ * colliderScale));

                boxes.Add(new MovingBox(colliderVeh.ToBepu(), Quaternion.Normalize(rotation.ToBepu()), halfExtents, pivot.ToBepu(), part2Veh, spec));
            }
        }

        return boxes;
    }

    /// <summary>A moving subpart's box collider in vehicle coordinates, with the hinge and what it takes to turn it
    /// by a deflection.</summary>
    internal readonly record struct MovingBox(
        Vector3 Center, Quaternion Rotation, Vector3 HalfExtents, Vector3 Hinge, doubleQuat Part2Vehicle, SurfaceSpec Spec)
    {
        /// <summary>
        /// Keeping the part rotation and spec in the box lets the turn be computed for any later
        /// angle.
        /// </summary>
        public Quaternion VehicleTurn(double deg) => SurfaceAeroPanels.VehicleTurn(Part2Vehicle, Spec, deg);
    }

    /// <summary>
    /// Builds the map for a mesh: for each moving box of each surface in the tree, the mesh panels it selects.
    /// </summary>
    private static MeshSurfaces Build(PartTree tree, AeroMesh mesh)
    {
        var list = _scratch ??= new List<KSA.Part>();
        list.Clear();
        var parts = tree.Parts;
        for (var i = 0; i < parts.Length; i++) if (SurfaceActuators.IsSurface(parts[i])) list.Add(parts[i]);
        // An empty array rather than null, so the result caches and Apply stops at its length
        // check.
        if (list.Count == 0) return new MeshSurfaces(System.Array.Empty<Entry>()); // no surfaces

        var entries = new List<Entry>(list.Count);
        foreach (var surface in list)
            foreach (var box in MovingBoxes(surface))
            {
                // Panels are selected once, at the home pose, by the box's vehicle-space placement
                // and the mesh's panel width.
                var panels = FinPanelSet.Select(mesh.Surface, box.Center, box.Rotation, box.HalfExtents, mesh.PanelWidth);
                entries.Add(new Entry(surface, panels, box));
            }

        list.Clear();
        return new MeshSurfaces(entries.ToArray());
    }

    /// <summary>A surface's deflection turn in vehicle coordinates, as a normalized float quaternion for the panel pose.</summary>
    internal static Quaternion VehicleTurn(doubleQuat part2Vehicle, SurfaceSpec spec, double deg) =>
        Quaternion.Normalize(spec.VehicleTurn(part2Vehicle, deg).ToBepu());
}
