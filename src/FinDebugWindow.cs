/*
 * Draws an ImGui window for the controlled vehicle's fins and flaps. One slider drives every
 * surface, per-surface sliders set each command and show its current angle, and further sliders
 * rewrite the shared specs' limits and rates for all fins or all flaps. Statistics are refreshed
 * before the window opens, about once per real second, from the actuators' pose counter and the
 * wait meter. Any exception is caught and logged only once, so a failing frame does not flood the
 * log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brutal.ImGuiApi;
using KSA;
using KSA.Aero;

namespace KSAero;

internal static class FinDebugWindow
{
	/// <summary>
	/// A shared list that CollectSurfaces fills for each frame.
	/// </summary>
	private static readonly List<Part> Surfaces = [];
	private static bool _failureLogged;
	/// <summary>
	/// The last value of the "All surfaces" slider. It is never read back from the surfaces, and
	/// only the slider and "Zero all" change it.
	/// </summary>
	private static float _all;

	internal static void Draw(double dt)
	{
		try { DrawWindow(); }
		catch (Exception e)
		{
			if (!_failureLogged)
			{
				Brutal.Logging.DefaultCategory.Log.Warning(
					$"[{Info.Id}] Control surface window failed (logged once): {e}");
			}

			_failureLogged = true;
		}
	}

	private static void DrawWindow()
	{
		Vehicle vehicle = Program.ControlledVehicle;
		if (vehicle is null || vehicle.IsDisposed) return;

		SurfaceActuators.CollectSurfaces(vehicle, Surfaces);
		if (Surfaces.Count == 0) return;

		UpdateStatistics(vehicle);

		// Begin returns false when the window is collapsed, but End must still be called, hence
		// the finally.
		bool open = ImGui.Begin("KSAero control surfaces", ImGuiWindowFlags.AlwaysAutoResize);
		try
		{
			if (!open) return;

			// The range starts at zero, so it always includes zero. Fins at -20..20 and flaps at
			// 0..40 give a range of -20..40.
			float hardMin = 0f, hardMax = 0f;
			foreach (Part surface in Surfaces)
			{
				SurfaceSpec spec = SurfaceActuators.SpecOf(surface);
				hardMin = Math.Min(hardMin, (float)spec.MinDeg);
				hardMax = Math.Max(hardMax, (float)spec.MaxDeg);
			}

			if (ImGui.SliderFloat("All surfaces", ref _all, hardMin, hardMax, "%.1f deg"))
			{
				foreach (Part surface in Surfaces) SurfaceActuators.StateOf(surface).CommandDeg = _all;
			}

			if (ImGui.Button("Zero all"))
			{
				_all = 0f;
				foreach (Part surface in Surfaces) SurfaceActuators.StateOf(surface).CommandDeg = 0f;
			}

			ImGui.Separator();
			for (int i = 0; i < Surfaces.Count; i++)
			{
				Part part = Surfaces[i];
				SurfaceActuators.SurfaceState state = SurfaceActuators.StateOf(part);
				SurfaceSpec spec = SurfaceActuators.SpecOf(part);
				// PushID gives each row its own ImGui ID, so surfaces with the same label don't
				// clash.
				ImGui.PushID(i);
				float deg = state.CommandDeg;
				// The command is written only when the slider moves, so commands set elsewhere are
				// not overwritten every frame.
				if (ImGui.SliderFloat(Format("{0} {1}", spec.Kind, i + 1), ref deg,
					(float)spec.MinDeg, (float)spec.MaxDeg, "%.1f deg"))
					state.CommandDeg = deg;
				ImGui.SameLine();
				ImGui.TextDisabled(Format("at {0,5:F1}  {1}", state.CurrentDeg, part.Template.DisplayName));
				ImGui.PopID();
			}

			ImGui.Separator();
			SurfaceSpec[] finSpecs = SurfaceSpecs.All().Where(s => s.Kind == SurfaceKind.Fin).ToArray();
			SurfaceSpec[] flapSpecs = SurfaceSpecs.All().Where(s => s.Kind == SurfaceKind.Flap).ToArray();
			if (finSpecs.Length > 0)
			{
				// The first fin spec stands for all fins. Moving the slider makes every fin
				// symmetric, so 25 sets -25..25.
				float maxDeg = (float)finSpecs[0].MaxDeg;
				float rate = (float)finSpecs[0].RateDegS;
				if (ImGui.SliderFloat("Fin max deflection", ref maxDeg, 1f, 60f, "%.0f deg"))
					foreach (SurfaceSpec spec in finSpecs) (spec.MinDeg, spec.MaxDeg) = (-maxDeg, maxDeg);

				if (ImGui.SliderFloat("Fin rate", ref rate, 1f, 360f, "%.0f deg/s"))
					foreach (SurfaceSpec spec in finSpecs) spec.RateDegS = rate;
			}

			if (flapSpecs.Length > 0)
			{
				float rate = (float)flapSpecs[0].RateDegS;
				if (ImGui.SliderFloat("Flap rate", ref rate, 1f, 360f, "%.0f deg/s"))
					foreach (SurfaceSpec spec in flapSpecs) spec.RateDegS = rate;
			}

			ImGui.Separator();

			ImGui.Text(Format("Surface poses {0}/s (panels turned in place, no re-mesh)", _posesPerSecond));
			AeroMesh mesh = vehicle.Parts?.Aerodynamics?.Mesh;
			if (mesh is not null)
			{
				(int surfaces, int controlPanels) = SurfaceAeroPanels.Describe(mesh);

				ImGui.Text(Format("Aero mesh: {0} surface panels on {1} surfaces, {2} panels in all",
					controlPanels, surfaces, mesh.SolidPanels.Length + mesh.SheetPanels.Length));
				if (surfaces > 0 && controlPanels == 0)
					ImGui.TextDisabled("No surface panels found: the surfaces will not change the aero.");
			}

			ImGui.Text(Format("Physics waiting on aero rebuilds: {0:F1} ms/s, longest {1:F1} ms",
				_lastWait.TotalMs, _lastWait.MaxMs));
		}
		finally
		{
			ImGui.End();
		}
	}

	/// <summary>
	/// NaN marks that no timing window has started yet.
	/// </summary>
	private static double _windowStart = double.NaN;
	private static AeroWaitMeter.Window _lastWait = new();
	private static int _posesAtWindowStart;
	private static int _posesPerSecond;

	private static void UpdateStatistics(Vehicle vehicle)
	{
		// Wall-clock time, so the rate stays per real second even with the
		// simulation sped up.
		double time = Environment.TickCount64 / 1000.0;
		if (double.IsNaN(_windowStart))
		{
			_windowStart = time;
			_posesAtWindowStart = SurfaceActuators.PoseCount;
			return;
		}

		// Figures stay unchanged until at least one real second has passed. For example, 130 poses
		// over 1.3 s show as 100/s.
		if (time - _windowStart < 1.0) return;

		double seconds = time - _windowStart;
		_posesPerSecond = (int)Math.Round((SurfaceActuators.PoseCount - _posesAtWindowStart) / seconds);
		_posesAtWindowStart = SurfaceActuators.PoseCount;
		_windowStart = time;

		PartTree tree = vehicle.Parts;
		// Take empties the meter, so the shown wait covers only the window just ended.
		if (tree is not null) _lastWait = AeroWaitMeter.Take(tree);
	}

	// Formats with the invariant culture, so numbers read the same in every locale.
	private static string Format(string format, params object[] args)
		=> string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);
}
