/*
 * Times the patched call that builds a part tree's aerodynamics and applies the surface panels to
 * each result it returns. Prefix stores a per-thread start time that Postfix reads, so both must
 * run on the same thread around one call. Calls at or above the threshold are added to the part
 * tree's current window under that tree's lock. Take swaps in a fresh window, so each sum is read
 * once.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using HarmonyLib;
using KSA;

namespace KSAero;

/// <summary>
/// Times the patched call that hands a part tree its aerodynamics and applies
/// the surface panels to the result. Calls that take long enough to count
/// are summed per part tree until the debug window takes the sums.
/// </summary>
internal static class AeroWaitMeter
{
	private const double RecordThresholdMs = 0.05;

	internal sealed class Window
	{
		public double TotalMs;
		public double MaxMs;
		public int Count;
	}

	private sealed class Meter
	{
		public readonly object Gate = new();
		public Window Current = new();
	}

	private static readonly ConditionalWeakTable<PartTree, Meter> Meters = new();
	[ThreadStatic] private static long _start;

	internal static void Prefix() => _start = Stopwatch.GetTimestamp();

	internal static void Postfix(PartTree __instance, KSA.Aero.Aerodynamics __result)
	{
		// The time is read before Apply, so the panel work is left out of the figure.
		double ms = Stopwatch.GetElapsedTime(_start).TotalMilliseconds;
		SurfaceAeroPanels.Apply(__instance, __result);
		// Panels are applied even on fast calls; only calls under the threshold skip the timing.
		if (ms < RecordThresholdMs) return;

		Meter m = Meters.GetValue(__instance, _ => new Meter());
		lock (m.Gate)
		{
			m.Current.TotalMs += ms;
			m.Current.MaxMs = Math.Max(m.Current.MaxMs, ms);
			m.Current.Count++;
		}
	}

	internal static Window Take(PartTree tree)
	{
		if (!Meters.TryGetValue(tree, out Meter m)) return new Window();
		lock (m.Gate)
		{
			Window w = m.Current;
			m.Current = new Window();
			return w;
		}
	}
}
