using System;
using System.Collections.Generic;
using System.Reflection;
using Brutal.Logging;
using KSA;
using KSA.Aero;

namespace KSAero.Fins
{
    /// <summary>
    /// Surfaces offered to AdvancedFlightComputer's aero controller, so it can read and command the fins.
    /// </summary>
    /// <remarks>
    /// AFC is reached only through reflection, never compiled against: the registry is looked up by name in the
    /// loaded assemblies, and when it is not found the fins are left to the fins window. A failed registration
    /// is logged as a warning.
    /// </remarks>
    internal static class AfcSurfaces
    {
        /// <summary>
        /// Matched by exact full type name in each loaded assembly.
        /// </summary>
        private const string RegistryType = "AdvancedFlightComputer.Features.AeroControl.ControlSurfaces";
        private const string ProviderName = "KSAero";

        /// <summary>
        /// Registers the fins with AdvancedFlightComputer's aero controller, once it is loaded. A no-op otherwise.
        /// </summary>
        internal static void TryRegister()
        {
            var register = FindRegister();
            if (register is null)
            {
                Brutal.Logging.DefaultCategory.Log.Info($"[KSAero] AdvancedFlightComputer is not loaded: the fins are driven from the KSAero fins window only.");
                return;
            }

            try
            {
                // These delegate types must match Register's parameters exactly. On a mismatch
                // Invoke throws, and the catch below logs it as a warning.
                Func<Vehicle, IReadOnlyList<(Part part, string name, double minDeg, double maxDeg, double rateDegPerSec)>> collect = Collect;
                // Reports the rate-limited angle, not the quantized angle the blades show.
                Func<Part, double> stateOf = static fin => FinActuators.StateOf(fin).CurrentDeg;
                // The command is narrowed to float and not clamped here. Step clamps it to
                // MaxDeflectionDeg each update.
                Action<Part, double> setCommand = static (fin, deg) => FinActuators.StateOf(fin).CommandDeg = (float)deg;
                Func<Vehicle, Part, Func<Aerodynamics, Action<double>?>?> poser = Poser;
                register.Invoke(null, new object?[] { ProviderName, collect, stateOf, setCommand, poser });
                Brutal.Logging.DefaultCategory.Log.Info($"[KSAero] Fins registered with AdvancedFlightComputer's aero controller.");
            }
            catch (Exception ex)
            {
                // Invoke wraps exceptions thrown inside Register, so the inner message is
                // preferred.
                Brutal.Logging.DefaultCategory.Log.Warning($"[KSAero] Could not register the fins with AdvancedFlightComputer: {ex.InnerException?.Message ?? ex.Message}");
            }
        }

        private static MethodInfo? FindRegister()
        {
            // Any load order: take the first assembly that exposes the registry by name.
            foreach (var candidate in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Assemblies without the type are skipped without throwing.
                var type = candidate.GetType(RegistryType, throwOnError: false);
                var method = type?.GetMethod("Register", BindingFlags.Public | BindingFlags.Static);
                // The first assembly that exposes a public static Register wins.
                if (method is not null) return method;
            }
            return null;
        }

        private static IReadOnlyList<(Part part, string name, double minDeg, double maxDeg, double rateDegPerSec)> Collect(Vehicle vehicle)
        {
            var fins = new List<Part>();
            FinActuators.CollectFins(vehicle, fins);
            var surfaces = new List<(Part, string, double, double, double)>(fins.Count);
            double limit = FinActuators.MaxDeflectionDeg;
            for (int i = 0; i < fins.Count; i++)
                surfaces.Add((fins[i], $"{fins[i].DisplayName} #{i + 1}", -limit, limit, FinActuators.RateDegPerSecond));
            return surfaces;
        }

        // The function handed to AFC takes the aerodynamics object being queried and selects, on its mesh, the
        // panels of each blade box of the fin. It returns null when the mesh or the panels are missing; otherwise
        // the action it returns poses those panels to the given deflection, using that query's surface flow.
        private static Func<Aerodynamics, Action<double>?>? Poser(Vehicle vehicle, Part fin)
        {
            // Boxes come from the blades' stored poses when Poser is called, and are reused for
            // every aerodynamics object queried later.
            var boxes = FinAeroPanels.BladeBoxes(fin);
            if (boxes.Count == 0)
                return null;

            return (Aerodynamics aerodynamics) =>
            {
                var mesh = aerodynamics?.Mesh;
                if (mesh is null)
                    return null;

                // Panels are selected per query, because each aerodynamics object has its own
                // mesh.
                var sets = new List<(FinPanelSet set, FinAeroPanels.BladeBox box)>(boxes.Count);
                foreach (var box in boxes)
                {
                    var panels = FinPanelSet.Select(mesh.Surface, box.Center, box.Rotation, box.HalfExtents, mesh.PanelWidth);
                    // A box that covers no panel is dropped. If none remain, the query returns
                    // null.
                    if (panels.PanelCount > 0)
                        sets.Add((panels, box));
                }

                if (sets.Count == 0)
                    return null;

                return (double deg) =>
                {
                    // The surface flow is fetched again on every call of the action.
                    var flow = aerodynamics.GetSurfaceFlow();
                    foreach (var (set, box) in sets)
                        set.Pose(mesh.Surface, flow, box.Hinge, FinAeroPanels.VehicleTurn(box.Fin2Vehicle, deg));
                };
            };
        }
    }
}
