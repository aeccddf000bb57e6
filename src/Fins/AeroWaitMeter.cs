using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Brutal.Logging;
using KSA;
using KSA.Aero;

namespace KSAero.Fins
{
    /// <summary>
    /// Watches the wait for the simulation's own aerodynamics.
    /// </summary>
    /// <remarks>
    /// The prefix stamps the time before the patched call and the postfix measures the time after it returns, so
    /// the sample is how long the call took. The postfix also hands the aerodynamics to the fin panels. Samples
    /// are only accumulated here; <see cref="Take"/> reads and clears them.
    /// </remarks>
    internal static class AeroWaitMeter
    {
        /// <summary>
        /// Waits shorter than this are not recorded, so Count, TotalMs and MaxMs cover only waits
        /// of 0.05 ms or more.
        /// </summary>
        private const double RecordThresholdMs = 0.05;

        // The simulation runs on several threads, so each thread keeps its own start stamp.
        [ThreadStatic]
        private static long _start;

        // One meter per part tree.
        private static readonly ConditionalWeakTable<PartTree, Meter> Meters = new();

        /// <summary>
        /// Reads everything recorded against <paramref name="tree"/> since the last call, then zeroes it.
        /// </summary>
        internal static Window Take(PartTree tree)
        {
            // A tree that never recorded a wait gets an empty window, and no meter is created for
            // it.
            if (!Meters.TryGetValue(tree, out var meter))
                return new Window();

            lock (meter.Gate)
            {
                // The window is swapped under the lock, so a concurrent Postfix adds either to the
                // taken window or to the fresh one. The taken window is never written after it is
                // returned.
                var taken = meter.Current;
                meter.Current = new Window();
                return taken;
            }
        }

        /// <summary>
        /// What the recorded waits cost: their total, the longest one and how many there were.
        /// </summary>
        internal sealed class Window
        {
            public double TotalMs;
            public double MaxMs;
            public int Count;
        }

        /// <summary>
        /// One lock per tree, since the same tree can be recorded from several threads.
        /// </summary>
        private sealed class Meter
        {
            public readonly object Gate = new();
            public Window Current = new();
        }

        internal static void Prefix()
        {
            // The stamp is per thread, so the postfix has to run on the same thread as this
            // prefix.
            _start = Stopwatch.GetTimestamp();
        }

        internal static void Postfix(PartTree __instance, Aerodynamics? __result)
        {
            // The wait is measured before the panels are posed, so posing time is not counted as
            // waiting.
            var waitMs = Stopwatch.GetElapsedTime(_start).TotalMilliseconds;
            // Panels are applied on every call, including waits too short to record.
            FinAeroPanels.Apply(__instance, __result);

            if (waitMs < RecordThresholdMs)
                return;

            // A meter is created only on the first recorded wait. The weak table lets it go with
            // its tree.
            var meter = Meters.GetValue(__instance, static _ => new Meter());
            lock (meter.Gate)
            {
                meter.Current.TotalMs += waitMs;
                meter.Current.MaxMs = Math.Max(meter.Current.MaxMs, waitMs);
                meter.Current.Count++;
            }
        }
    }
}
