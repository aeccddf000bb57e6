/*
 * Hands the vehicle's fins and flaps to a flight-computer controller found at run time by
 * reflection. It passes delegates that list the surfaces, read and command their deflection, and
 * build posers over an aerodynamics object. When no Register method is found, it only logs that
 * the debug window is the sole driver. Failures while calling Register are caught and logged as a
 * warning. The warning prefers the inner exception's message, because Invoke wraps exceptions
 * thrown inside the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Brutal.Logging;
using KSA;
using KSA.Aero;

namespace KSAero;

/// <summary>
/// Offers the fins to AdvancedFlightComputer's aero controller. This mod has
/// no hard dependency on AdvancedFlightComputer: it looks up the controller's
/// ControlSurfaces.Register by reflection and registers only if it is found.
/// </summary>
internal static class AfcSurfaces
{
	private const string RegistryType = "AdvancedFlightComputer.Features.AeroControl.ControlSurfaces";
	private const string ProviderName = "KSAero";

	internal static void TryRegister()
	{
		MethodInfo m = FindRegister();
		if (m is null)
		{
			DefaultCategory.Log.Info(
				$"[{Info.Id}] AdvancedFlightComputer is not loaded: nothing drives the fins and flaps but the KSAero debug window.");
			return;
		}

		try
		{
			// (Part, label, min, max, rate) per surface.
			Func<Vehicle, IReadOnlyList<(Part Part, string Label, double MinDeg, double MaxDeg, double RateDeg)>> collect = Collect;
			Func<Part, double> current = surface => SurfaceActuators.StateOf(surface).CurrentDeg;
			// The command is narrowed from double to float, because the actuator state stores
			// single precision.
			Action<Part, double> command = (surface, deg) => SurfaceActuators.StateOf(surface).CommandDeg = (float)deg;

			// For each aerodynamics object this builds a poser that turns the
			// surface's panels to a given deflection.
			Func<Vehicle, Part, Func<Aerodynamics, Action<double>>> pose = Poser;

			// The arguments go in Register's parameter order. A delegate whose type does not match
			// a parameter makes Invoke throw, which the catch below logs.
			m.Invoke(null, [ProviderName, collect, current, command, pose]);
			DefaultCategory.Log.Info(
				$"[{Info.Id}] Fins and flaps registered with AdvancedFlightComputer's aero controller.");
		}
		catch (Exception e)
		{
			DefaultCategory.Log.Warning(
				$"[{Info.Id}] Could not register the fins and flaps with AdvancedFlightComputer: {e.InnerException?.Message ?? e.Message}");
		}
	}

	private static MethodInfo FindRegister()
	{
		// The first loaded assembly that defines the type with a public static Register wins.
		foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
		{
			Type t = a.GetType(RegistryType, throwOnError: false);
			MethodInfo m = t?.GetMethod("Register", BindingFlags.Public | BindingFlags.Static);
			if (m is not null) return m;
		}

		return null;
	}

	private static IReadOnlyList<(Part, string, double, double, double)> Collect(Vehicle vehicle)
	{
		List<Part> surfaces = [];
		SurfaceActuators.CollectSurfaces(vehicle, surfaces);
		List<(Part, string, double, double, double)> list = new(surfaces.Count);
		for (int i = 0; i < surfaces.Count; i++)
		{
			SurfaceSpec spec = SurfaceActuators.SpecOf(surfaces[i]);
			if (spec is null) continue;
			// The label number follows the position in the collected list, including skipped
			// surfaces. If surface 2 has no spec, the next entry is still labelled "#3".
			list.Add((surfaces[i], $"{surfaces[i].DisplayName} #{i + 1}", spec.MinDeg, spec.MaxDeg, spec.RateDegS));
		}

		return list;
	}

	private static Func<Aerodynamics, Action<double>> Poser(Vehicle vehicle, Part surface)
	{
		List<SurfaceAeroPanels.MovingBox> boxes = SurfaceAeroPanels.MovingBoxes(surface);
		// A surface with no moving boxes gets no poser factory at all.
		if (boxes.Count == 0) return null;

		return aerodynamics =>
		{
			AeroMesh mesh = aerodynamics?.Mesh;
			if (mesh is null) return null;

			// Panels are chosen once for each aerodynamics object. The returned action reuses them
			// on every call and reads the surface flow afresh each time.
			List<(FinPanelSet Panels, SurfaceAeroPanels.MovingBox Box)> sets = new(boxes.Count);
			foreach (SurfaceAeroPanels.MovingBox box in boxes)
			{
				FinPanelSet set = FinPanelSet.Select(mesh.Surface, box.Center, box.Rotation, box.HalfExtents, mesh.PanelWidth);
				if (set.PanelCount > 0) sets.Add((set, box));
			}

			// Null when the mesh is missing or no box caught any panel, so the caller gets no
			// poser.
			if (sets.Count == 0) return null;
			return deg =>
			{
				AeroSurfaceFlow flow = aerodynamics.GetSurfaceFlow();
				foreach ((FinPanelSet panels, SurfaceAeroPanels.MovingBox box) in sets)
					panels.Pose(mesh.Surface, flow, box.Hinge, box.VehicleTurn(deg));
			};
		};
	}
}
