using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Brutal.Numerics;
using KSA;
using KSA.Aero;

namespace KSAero
{
    /// <summary>
    /// Keeps the fins' aerodynamics tied to their current pose by moving the aero mesh's panels with the blades.
    /// </summary>
    /// <remarks>
    /// Each mesh gets a map from its fins' blade boxes to the panels they cover, built once. On every apply the
    /// panels of a fin whose applied angle changed are re-posed.
    /// </remarks>
    internal static class FinAeroPanels
    {
        /// <summary>
        /// Keyed weakly by mesh: a new mesh gets a new map, and a map goes with its mesh.
        /// </summary>
        private static readonly ConditionalWeakTable<AeroMesh, MeshFins> Maps = [];

        /// <summary>
        /// Build can run on several threads at once, so each thread reuses its own list.
        /// </summary>
        [ThreadStatic]
        private static List<Part>? _scratch;

        /// <summary>
        /// Counts the fins and panels mapped for <paramref name="mesh"/>, for inspection; (0, 0) when the mesh has
        /// no map yet.
        /// </summary>
        internal static (int fins, int panels) Describe(AeroMesh mesh)
        {
            if (!Maps.TryGetValue(mesh, out var built))
                return (0, 0);

            int panels = 0;
            foreach (var entry in built.Fins)
                panels += entry.Panels.PanelCount;

            return (built.Fins.Length, panels);
        }

        /// <summary>
        /// Zeroes the blade poses of every deflected fin of the tree so the gather sees the fins undeflected, and
        /// remembers which parts were zeroed for the postfix.
        /// </summary>
        internal static void GatherPrefix(PartTree tree, out List<Part>? __state)
        {
            // Stays null when no fin is deflected, so nothing is allocated and the postfix does
            // nothing.
            __state = null;
            var parts = tree.Parts;
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                // Fins at an applied angle of 0 already show their stored pose.
                if (!FinActuators.IsFin(part) || FinActuators.StateOf(part).AppliedDeg == 0.0)
                    continue;

                FinActuators.PoseBlades(part, 0.0);
                (__state ??= []).Add(part);
            }
        }

        /// <summary>
        /// Restores the poses zeroed by <see cref="GatherPrefix"/> once the gather has run.
        /// </summary>
        internal static void GatherPostfix(List<Part>? __state)
        {
            if (__state is not null)
            {
                foreach (var part in __state)
                    FinActuators.PoseBlades(part, FinActuators.StateOf(part).AppliedDeg);
            }
        }

        /// <summary>
        /// Moves the mesh's fin panels to the fins' current poses if any differ from the last applied pose.
        /// </summary>
        internal static void Apply(PartTree tree, Aerodynamics? aerodynamics)
        {
            var mesh = aerodynamics?.Mesh;
            // An empty mesh is skipped, and no map is built for it.
            if (mesh is null || mesh.Surface.Sheets.Count == 0)
                return;

            // The map is built once per mesh; if another thread stored one first, that one is used.
            if (!Maps.TryGetValue(mesh, out var built))
            {
                built = Build(tree, mesh);
                // Only one map is ever stored per mesh. A map built by a thread that lost the race
                // is discarded.
                built = Maps.GetValue(mesh, _ => built);
            }

            if (built.Fins.Length == 0)
                return;

            // Several threads can apply to the same mesh, so the PosedDeg check and the pose
            // happen together under this lock.
            lock (built)
            {
                AeroSurfaceFlow? flow = null;
                var flowAcquired = false;
                foreach (var entry in built.Fins)
                {
                    double deg = FinActuators.StateOf(entry.Fin).AppliedDeg;
                    // An entry with no panels is never posed, and its PosedDeg stays as it was.
                    if (deg == entry.PosedDeg || entry.Panels.PanelCount == 0)
                        continue;

                    // The surface flow is fetched once, on the first fin that needs posing; PosedDeg is set
                    // only after the pose completed.
                    if (!flowAcquired)
                    {
                        flow = aerodynamics!.GetSurfaceFlow();
                        flowAcquired = true;
                    }

                    entry.Panels.Pose(mesh.Surface, flow, entry.Hinge, VehicleTurn(entry.Fin2Vehicle, deg));
                    entry.PosedDeg = deg;
                }
            }
        }

        internal static List<BladeBox> BladeBoxes(Part fin)
        {
            var result = new List<BladeBox>();
            var subparts = fin.SubParts;
            for (int i = 0; i < subparts.Length; i++)
            {
                var blade = subparts[i];
                if (!FinActuators.IsBlade(blade))
                    continue;

                foreach (var module in blade.Modules.Get<ColliderModule>())
                {
                    if (module.ShapeTemplate is not BoxColliderTemplate box)
                        continue;

                    // Uses the blades' stored poses, so the boxes describe undeflected blades
                    // whatever the fin currently shows.
                    var fin2Vehicle = fin.Asmb2VehicleAsmb;
                    var rotation = doubleQuat.Concatenate(blade.Asmb2ParentAsmbSafe, fin2Vehicle);
                    // Fin position, plus the blade offset turned into the vehicle frame, plus the
                    // collider offset turned by the blade's vehicle-frame rotation.
                    var center = fin.PositionVehicleAsmb + blade.PositionParentAsmbSafe.Transform(fin2Vehicle) + module.PositionPartAsmb.Transform(rotation);
                    var boxRotation = doubleQuat.Concatenate(module.Collider2PartAsmb, rotation);
                    double scale = module.Scale;
                    // For example, LengthX 2 at scale 1.5 gives a half extent of 1.5.
                    var half = new Vector3((float)(0.5 * box.LengthX * scale), (float)(0.5 * box.LengthY * scale), (float)(0.5 * box.LengthZ * scale));

                    // Renormalized after narrowing to float.
                    result.Add(new BladeBox(center.ToBepu(), Quaternion.Normalize(boxRotation.ToBepu()), half, fin.PositionVehicleAsmb.ToBepu(), fin2Vehicle));
                }
            }

            return result;
        }

        /// <summary>
        /// The vehicle-frame rotation for a fin turned <paramref name="deg"/> degrees about its own x axis: the
        /// x-axis turn conjugated by the fin's vehicle-frame orientation.
        /// </summary>
        internal static Quaternion VehicleTurn(doubleQuat fin2Vehicle, double deg)
        {
            var turn = doubleQuat.CreateFromAxisAngle(double3.UnitX, deg * Math.PI / 180.0);

            // At deg 0 this is the identity, so panels posed to 0 are not turned.
            return Quaternion.Normalize(doubleQuat.Concatenate(doubleQuat.Concatenate(doubleQuat.Inverse(fin2Vehicle), turn), fin2Vehicle).ToBepu());
        }

        private static MeshFins Build(PartTree tree, AeroMesh mesh)
        {
            var fins = _scratch ??= [];
            fins.Clear();
            var span = tree.Parts;
            for (int i = 0; i < span.Length; i++)
            {
                if (FinActuators.IsFin(span[i]))
                    fins.Add(span[i]);
            }

            // An empty map is still stored, so a mesh without fins is not rescanned on later
            // applies.
            if (fins.Count == 0)
                return new MeshFins([]);

            var entries = new List<FinEntry>(fins.Count);
            foreach (var fin in fins)
            {
                foreach (var box in BladeBoxes(fin))
                {
                    var panels = FinPanelSet.Select(mesh.Surface, box.Center, box.Rotation, box.HalfExtents, mesh.PanelWidth);
                    // One entry per blade box, so a fin with several blades has several entries,
                    // each tracking its own PosedDeg.
                    entries.Add(new FinEntry(fin, panels, box.Hinge, box.Fin2Vehicle));
                }
            }

            // Cleared so the per-thread list does not keep parts alive.
            fins.Clear();
            return new MeshFins([.. entries]);
        }

        /// <summary>
        /// One blade's panel set with the pose it currently shows, so posing is skipped when the fins have not
        /// moved since the last apply.
        /// </summary>
        private sealed class FinEntry(Part fin, FinPanelSet panels, Vector3 hinge, doubleQuat fin2Vehicle)
        {
            public readonly Part Fin = fin;
            public readonly FinPanelSet Panels = panels;

            /// <summary>
            /// The fin's position in the vehicle frame, about which the blade's panels are turned.
            /// </summary>
            public readonly Vector3 Hinge = hinge;

            /// <summary>
            /// The fin's orientation in the vehicle frame, so <see cref="FinAeroPanels.VehicleTurn"/> can turn
            /// about the fin's own x axis.
            /// </summary>
            public readonly doubleQuat Fin2Vehicle = fin2Vehicle;

            /// <summary>
            /// Starts at 0, which matches a mesh gathered with the blades zeroed by GatherPrefix.
            /// </summary>
            public double PosedDeg;
        }

        private sealed class MeshFins(FinEntry[] fins)
        {
            public readonly FinEntry[] Fins = fins;
        }

        /// <summary>
        /// One blade collider box: vehicle-frame center and orientation, half extents, the fin's vehicle-frame
        /// position as the hinge point, and the fin's vehicle-frame orientation.
        /// </summary>
        internal readonly record struct BladeBox(Vector3 Center, Quaternion Rotation, Vector3 HalfExtents, Vector3 Hinge, doubleQuat Fin2Vehicle);
    }
}
