using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Brutal.Logging;
using Brutal.Numerics;
using KSA;

namespace KSAero
{
    /// <summary>
    /// Command-to-pose state and per-blade pitch rate limiting for deployable fins.
    /// </summary>
    /// <remarks>
    /// Each fin moves toward its command at <see cref="RateDegPerSecond"/>, clamped to
    /// <see cref="MaxDeflectionDeg"/>, and its blades are re-posed only when the angle reaches a new quantum step.
    /// </remarks>
    internal static class FinActuators
    {
        /// <summary>
        /// Hinge-angle quantization step in degrees: a fin is re-posed only when its rate-limited angle rounds to a
        /// different step.
        /// </summary>
        private const double QuantumDeg = 0.1;

        /// <summary>
        /// Ordinal comparison, so template ids must match exactly, including case.
        /// </summary>
        private static readonly HashSet<string> BladeTemplateIds = new(StringComparer.Ordinal)
        {
            "KSAero_Subpart_FinBlade1m",
            "KSAero_Subpart_FinBlade2m",
            "KSAero_Subpart_FinBlade3m",
            "KSAero_Subpart_FinBladeLook3m",
        };

        /// <summary>
        /// Fin deflection clamp in degrees.
        /// </summary>
        internal static float MaxDeflectionDeg = 45f;

        /// <summary>
        /// Fin hinge rate limit in degrees per second.
        /// </summary>
        internal static float RateDegPerSecond = 30f;

        /// <summary>
        /// The weak table lets a fin's state go with the part. A new fin starts with command,
        /// current and applied angles all at 0.
        /// </summary>
        private static readonly ConditionalWeakTable<Part, FinState> States = new();

        /// <summary>
        /// Simulation time of the previous update, in seconds; double.NaN before the first.
        /// </summary>
        private static double _lastSimSeconds = double.NaN;

        /// <summary>
        /// Fins of the vehicle being stepped; reused for each vehicle and cleared at the end of an update.
        /// </summary>
        private static readonly List<Part> Scratch = [];

        /// <summary>
        /// Number of fin poses applied since start.
        /// </summary>
        internal static int PoseCount;

        /// <summary>
        /// Command and pose state for one fin part, shared by the manual window and any other command source.
        /// </summary>
        internal sealed class FinState
        {
            public float CommandDeg;
            public double CurrentDeg;
            public double AppliedDeg;
        }

        /// <summary>
        /// Created on first read, so the window, AFC and the gather patches all share one instance
        /// per fin.
        /// </summary>
        internal static FinState StateOf(Part fin) => States.GetValue(fin, static _ => new FinState());

        /// <summary>
        /// Whether <paramref name="part"/> is a fin blade panel (subpart with a fin blade template).
        /// </summary>
        internal static bool IsBlade(Part part)
        {
            return part.IsSubPart && BladeTemplateIds.Contains(part.Template.Id);
        }

        /// <summary>
        /// Whether <paramref name="part"/> is a fin assembly: a non-subpart whose subparts contain at least one
        /// fin blade panel.
        /// </summary>
        internal static bool IsFin(Part part)
        {
            // Subparts are never fins, so a blade is never counted as a fin itself.
            if (part.IsSubPart)
                return false;

            var subparts = part.SubParts;
            for (int i = 0; i < subparts.Length; i++)
            {
                if (BladeTemplateIds.Contains(subparts[i].Template.Id))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Collects the fin assemblies of a vehicle into <paramref name="into"/> (cleared first), in the part
        /// tree's stable row order.
        /// </summary>
        internal static void CollectFins(Vehicle vehicle, List<Part> into)
        {
            // Cleared even when the tree is missing or disposed, so the caller then sees an empty
            // list.
            into.Clear();
            var tree = vehicle.Parts;
            if (tree is null || tree.IsDisposed)
                return;

            var span = tree.Parts;
            for (int i = 0; i < span.Length; i++)
            {
                if (IsFin(span[i]))
                    into.Add(span[i]);
            }
        }

        /// <summary>
        /// Advances every fin on every vehicle toward its command and applies refresh-worthy changes: only when the
        /// angle crosses a quantum step, so a panel holding a deflection costs nothing per frame.
        /// </summary>
        internal static void Update()
        {
            double nowSeconds = Universe.GetElapsedSeconds();
            // The first update has dt 0, so no fin moves. A backward time jump gives 0, and a long
            // gap counts as at most 1 s, which at the default 30 degrees per second is a 30 degree
            // move.
            double dt = double.IsNaN(_lastSimSeconds) ? 0.0 : Math.Clamp(nowSeconds - _lastSimSeconds, 0.0, 1.0);
            _lastSimSeconds = nowSeconds;

            if (Universe.CurrentSystem is null)
                return;

            foreach (var astro in Universe.CurrentSystem.All.OfType<Vehicle>())
            {
                if (astro.IsDisposed)
                    continue;

                // Scratch is shared static state, so Update must not run on two threads at once.
                CollectFins(astro, Scratch);
                for (int i = 0; i < Scratch.Count; i++)
                    Step(Scratch[i], dt);
            }

            // Cleared so the static list holds no part references between updates.
            Scratch.Clear();
        }

        private static void Step(Part fin, double dt)
        {
            var state = StateOf(fin);
            double limit = MaxDeflectionDeg;
            // The clamp is applied on every step, so a change to MaxDeflectionDeg takes effect at
            // once. A command beyond the limit holds the fin at the limit.
            double target = Math.Clamp(state.CommandDeg, -limit, limit);

            // For example, at 30 degrees per second and dt 0.02 s the fin moves at most 0.6
            // degrees, so going from 0 to 10 degrees takes about 0.33 s.
            double maxStep = RateDegPerSecond * dt;
            state.CurrentDeg += Math.Clamp(target - state.CurrentDeg, -maxStep, maxStep);

            // 12.34 degrees rounds to 12.3. AppliedDeg always comes from this same expression, so
            // an unchanged step compares exactly equal.
            double quantized = Math.Round(state.CurrentDeg / QuantumDeg) * QuantumDeg;
            // AppliedDeg starts at 0, so a fin resting at 0 is never posed.
            if (quantized == state.AppliedDeg)
                return;

            // Set before posing, because FinAeroPanels reads AppliedDeg as the pose the blades
            // show.
            state.AppliedDeg = quantized;
            Pose(fin, quantized);
        }

        /// <summary>
        /// Poses one fin's blades, refreshes the fin's bounds and marks the colliders of its subtree for update.
        /// </summary>
        private static void Pose(Part fin, double deflectionDeg)
        {
            PoseBlades(fin, deflectionDeg);
            fin.UpdateBounds();
            // Iterated by ref so the flag is written to the stored module rather than to a copy.
            foreach (ref var module in fin.SubtreeModules.Get<ColliderModule>())
                module.NeedsColliderUpdate = true;

            PoseCount++;
        }

        /// <summary>
        /// Rotates every blade subpart of <paramref name="fin"/> by <paramref name="deflectionDeg"/> about the x
        /// axis, starting from each blade's stored pose.
        /// </summary>
        internal static void PoseBlades(Part fin, double deflectionDeg)
        {
            // Degrees to radians: 45 degrees gives pi/4.
            var deflect = doubleQuat.CreateFromAxisAngle(double3.UnitX, deflectionDeg * Math.PI / 180.0);
            var subparts = fin.SubParts;
            for (int i = 0; i < subparts.Length; i++)
            {
                var blade = subparts[i];
                if (!BladeTemplateIds.Contains(blade.Template.Id))
                    continue;

                // Both values are built from the stored (Safe) pose, so repeated poses do not
                // accumulate and posing 0 restores the stored pose.
                blade.PositionParentAsmb = blade.PositionParentAsmbSafe.Transform(deflect);
                blade.Asmb2ParentAsmb = doubleQuat.Concatenate(blade.Asmb2ParentAsmbSafe, deflect);
            }
        }
    }
}
