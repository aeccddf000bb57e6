/*
 * Draws an ImGui window for the controlled vehicle's fins and turns those fins' sheet panels
 * inside the aero mesh. Each frame, DrawWindow collects the fins and updates the per-second
 * statistics. It then lets the user command one fin or all fins, and edit the shared deflection
 * limit and rate stored on FinActuators. FinPanelSet.Select scans a surface's sheet panels once
 * and copies the rest geometry of the panels that lie in a fin's plane. Pose later rewrites only
 * those panels in the wide buffers by turning the rest copies about a hinge, so repeated poses
 * start from rest each time. Pose must be given the same surface whose panel indices Select
 * recorded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Brutal.ImGuiApi;
using Brutal.Logging;
using BepuUtilities;
using BepuUtilities.Memory;
using HarmonyLib;
using KSA;
using KSA.Aero;

namespace KSAero.Fins;

/// <summary>The fin deflection window.</summary>
internal static class FinDebugWindow
{
    /// <summary>
    /// One list shared by every draw and handed to FinActuators.CollectFins each frame.
    /// </summary>
    static readonly List<Part> Fins = [];
    /// <summary>
    /// NaN means no statistics window has started yet, so the first UpdateStatistics call only
    /// records a starting point.
    /// </summary>
    static double _windowStart = double.NaN;
    static int _posesAtWindowStart;
    static int _posesPerSecond;
    static AeroWaitMeter.Window _lastWait = new();
    /// <summary>
    /// Once set, it stays set, so later and different exceptions are swallowed without a log line.
    /// </summary>
    static bool _failureLogged;

    /// <summary>
    /// Value of the "All fins" slider, kept between frames so the slider keeps its position.
    /// </summary>
    static float _all;

    /// <summary>
    /// Catches any exception from drawing so that it never reaches the caller; only the first
    /// failure is logged.
    /// </summary>
    internal static void Draw(double dt)
    {
        try
        {
            DrawWindow();
        }
        catch (Exception e)
        {
            if (!_failureLogged)
            {
                DefaultCategory.Log.Warning($"[KSAero] Fin window failed (logged once): {e}");
            }
            _failureLogged = true;
        }
    }

    static void DrawWindow()
    {
        var vehicle = Program.ControlledVehicle;
        // With no controlled vehicle, or a disposed one, nothing is drawn and the statistics are
        // not advanced.
        if (vehicle is null || vehicle.IsDisposed) return;

        FinActuators.CollectFins(vehicle, Fins);
        if (Fins.Count == 0) return;

        // Runs before Begin, so the pose rate and wait figures keep updating even while the window
        // is collapsed.
        UpdateStatistics(vehicle);

        // End has to pair with Begin whatever Begin returns, which is why the early return sits
        // inside the try with End in the finally.
        var open = ImGui.Begin("KSAero fins", ImGuiWindowFlags.AlwaysAutoResize);
        try
        {
            if (!open) return;

            // Read once, so every slider drawn this frame uses the same range even if the "Max
            // deflection" slider below changes it.
            var maximum = FinActuators.MaxDeflectionDeg;

            // SliderFloat returns true only on a frame where the user moved it, so individual fin
            // commands are overwritten only while this slider is dragged.
            if (ImGui.SliderFloat("All fins", ref _all, -maximum, maximum, "%.1f deg"))
                foreach (var fin in Fins) FinActuators.StateOf(fin).CommandDeg = _all;
            
            if (ImGui.Button("Zero all"))
            {
                _all = 0;
                foreach (var fin in Fins) FinActuators.StateOf(fin).CommandDeg = 0;
            }
            
            ImGui.Separator();

            for (var i = 0; i < Fins.Count; i++)
            {
                var fin = Fins[i];
                var state = FinActuators.StateOf(fin);
                
                // Scopes ImGui IDs by row index, so each fin's widgets stay distinct.
                ImGui.PushID(i);
                // The slider needs a ref to a local variable, so the command is copied and written
                // back only when the user changes it.
                var command = state.CommandDeg;
                if (ImGui.SliderFloat(Format("Fin {0}", i + 1), ref command, -maximum, maximum, "%.1f deg"))
                    state.CommandDeg = command;
                
                ImGui.SameLine();
                
                // Shows the fin's current deflection next to its command, for example "at  12.5  "
                // followed by the part's display name.
                ImGui.TextDisabled(Format("at {0,5:F1}  {1}", state.CurrentDeg, fin.Template.DisplayName));
                ImGui.PopID();
            }

            ImGui.Separator();

            // These sliders edit the static FinActuators settings directly through ref, so the
            // change applies to every fin at once.
            ImGui.SliderFloat("Max deflection", ref FinActuators.MaxDeflectionDeg, 1, 60, "%.0f deg");
            ImGui.SliderFloat("Rate", ref FinActuators.RateDegPerSecond, 1, 360, "%.0f deg/s");

            ImGui.Separator();

            ImGui.Text(Format("Fin poses {0}/s (panels turned in place, no re-mesh)", _posesPerSecond));

            var mesh = vehicle.Parts?.Aerodynamics?.Mesh;
            if (mesh is not null)
            {
                var (pieces, panels) = FinAeroPanels.Describe(mesh);
                ImGui.Text(Format("Aero mesh: {0} fin panels on {1} fins, {2} panels in all", panels, pieces, mesh.SolidPanels.Length + mesh.SheetPanels.Length));
                // Fins exist but none of their sheet panels were selected, so posing them moves
                // nothing in the aero mesh.
                if (pieces > 0 && panels == 0)
                    ImGui.TextDisabled("No fin panels found: the fins will not change the aero.");
            }

            ImGui.Text(Format("Physics waiting on aero rebuilds: {0:F1} ms/s, longest {1:F1} ms", _lastWait.TotalMs, _lastWait.MaxMs));
        }
        finally
        {
            ImGui.End();
        }
    }

    static void UpdateStatistics(Vehicle vehicle)
    {
        // TickCount64 counts milliseconds, so dividing by 1000 gives seconds.
        var now = Environment.TickCount64 / 1000.0;

        if (double.IsNaN(_windowStart))
        {
            _windowStart = now;
            _posesAtWindowStart = FinActuators.PoseCount;
            return;
        }

        // Rates are only computed over windows of at least one second.
        if (now - _windowStart < 1) return;

        var span = now - _windowStart;
        // For example, 90 poses over 1.5 s gives 60 poses per second.
        _posesPerSecond = (int)Math.Round((FinActuators.PoseCount - _posesAtWindowStart) / span);
        _posesAtWindowStart = FinActuators.PoseCount;
        _windowStart = now;
        
        // The wait figures are taken once per window and shown until the next window closes.
        if (vehicle.Parts is { } tree)
            _lastWait = AeroWaitMeter.Take(tree);
    }

    /// <summary>
    /// Invariant culture keeps the decimal separator a period whatever the system locale is.
    /// </summary>
    static string Format(string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);
}

/// <summary>One fin's sheet panels, with their rest geometry kept for re-posing.</summary>
/// <remarks>
/// The panels are sheets whose normal lies along the fin's thinnest axis and whose centroid sits inside the fin's own box. Posing turns those panels and those panels only.
/// </remarks>
public sealed class FinPanelSet
{
    /// <summary>
    /// Harmony field refs give read and write access to the flow's private fields, which Pose
    /// patches after turning panels.
    /// </summary>
    static readonly AccessTools.FieldRef<AeroSurfaceFlow, Buffer<Vector3>> FlowCentroids = AccessTools.FieldRefAccess<AeroSurfaceFlow, Buffer<Vector3>>("_centroids");
    static readonly AccessTools.FieldRef<AeroSurfaceFlow, Vector3?> FlowLastDirection = AccessTools.FieldRefAccess<AeroSurfaceFlow, Vector3?>("_lastFlowDirection");

    /// <summary>
    /// Indices into surface.Sheets, in ascending order as they were scanned.
    /// </summary>
    readonly int[] _panels;
    readonly Vector3[] _corners;     // four corners per panel, at rest
    readonly Vector3[] _edgeNormals; // and the matching edge outward normals, four per panel
    readonly Vector3[] _normals;     // one per panel
    readonly Vector3[] _centroids;   // one per panel

    FinPanelSet(int[] panels, Vector3[] corners, Vector3[] edgeNormals, Vector3[] normals, Vector3[] centroids)
    {
        _panels = panels;
        _corners = corners;
        _edgeNormals = edgeNormals;
        _normals = normals;
        _centroids = centroids;
    }

    public int PanelCount => _panels.Length;

    public ReadOnlySpan<int> Panels => _panels;

    /// <summary>The sheet panels that lie in the fin's own plane, at rest.</summary> 
    public static FinPanelSet Select(AeroSurface surface, Vector3 center, Quaternion orientation, Vector3 halfExtents, float panelWidth)
    {
        // The fin box's three axes, expressed in the mesh frame.
        Span<Vector3> axes = stackalloc[]
        {
            Vector3.Transform(Vector3.UnitX, orientation),
            Vector3.Transform(Vector3.UnitY, orientation),
            Vector3.Transform(Vector3.UnitZ, orientation),
        };

        Span<float> half = stackalloc[] { halfExtents.X, halfExtents.Y, halfExtents.Z };

        // Picks the axis with the smallest half extent, with ties going to the lower index; for
        // half extents (0.5, 0.02, 1) the thin axis is 1.
        var thin = half[0] <= half[1] && half[0] <= half[2] ? 0 : half[1] <= half[2] ? 1 : 2;
        ref readonly var geometry = ref surface.Sheets;
        // For example, with 8 lanes panel 19 sits in block 2, slot 3.
        var lanes = Vector<float>.Count; // panel p is at [p / lanes][p % lanes]

        var chosen = new List<int>();
        
        for (var p = 0; p < geometry.Count; p++)
        {
            Vector3Wide.ReadSlot(ref geometry.Centroids[p / lanes], p % lanes, out var centroid);
            Vector3Wide.ReadSlot(ref geometry.Normals[p / lanes], p % lanes, out var normal);
            var local = centroid - center;

            var inside = true;
            for (var j = 0; j < 3 && inside; j++)
            {
                // A quarter of the panel width is allowed beyond the box on every axis, plus 0.01
                // more across the thin axis.
                var bound = 0.25f * panelWidth + (j == thin ? 0.01f : 0);
                inside = MathF.Abs(Vector3.Dot(local, axes[j])) <= half[j] + bound;
            }

            // The absolute value accepts normals facing either way; 0.95 allows roughly 18 degrees
            // of tilt from the thin axis.
            if (inside && MathF.Abs(Vector3.Dot(normal, axes[thin])) >= 0.95f)
                chosen.Add(p);
        }

        var count = chosen.Count;
        var corners = new Vector3[count * 4];
        var edgeNormals = new Vector3[count * 4];
        var normals = new Vector3[count];
        var centroids = new Vector3[count];

        for (var j = 0; j < count; j++)
        {
            var panel = chosen[j];
            var block = panel / lanes;
            var slot = panel % lanes;
            
            for (var k = 0; k < 4; k++)
            {
                // Corners and edge normals take four wide entries per block, one for each corner
                // k.
                Vector3Wide.ReadSlot(ref geometry.Corners[4 * block + k], slot, out corners[4 * j + k]);
                Vector3Wide.ReadSlot(ref geometry.EdgeNormals[4 * block + k], slot, out edgeNormals[4 * j + k]);
            }
            
            Vector3Wide.ReadSlot(ref geometry.Normals[block], slot, out normals[j]);
            Vector3Wide.ReadSlot(ref geometry.Centroids[block], slot, out centroids[j]);
        }

        return new FinPanelSet([.. chosen], corners, edgeNormals, normals, centroids);
    }

    /// <summary>
    /// Write this fin's panels turned about the hinge, in place.
    /// </summary>
    /// <param name="turn">The fin's rigid turn, its deflection, each panel of the fin is turned about the hinge by it and nothing else moves.</param>
    /// <remarks>
    /// <para>Rewrites corners, edge normals, the sheet normal and the centroid, and where there is a flow the flow's centroids too.</para>
    /// <para>The flow's direction memo is cleared so the turned panels are read afresh.</para>
    /// </remarks>
    public void Pose(AeroSurface surface, AeroSurfaceFlow flow, Vector3 hinge, Quaternion turn)
    {
        ref readonly var geometry = ref surface.Sheets;
        var lanes = Vector<float>.Count;

        for (var j = 0; j < _panels.Length; j++)
        {
            var panel = _panels[j];
            var block = panel / lanes;
            var slot = panel % lanes;

            for (var k = 0; k < 4; k++)
            {
                // Rotation about the hinge is hinge + turn(p − hinge), so points on the hinge stay
                // fixed.
                var corner = hinge + Vector3.Transform(_corners[4 * j + k] - hinge, turn);
                Vector3Wide.WriteSlot(corner, slot, ref geometry.Corners[4 * block + k]);

                // Directions are only rotated, never translated by the hinge.
                var outward = Vector3.Transform(_edgeNormals[4 * j + k], turn);
                Vector3Wide.WriteSlot(outward, slot, ref geometry.EdgeNormals[4 * block + k]);
            }

            var normal = Vector3.Transform(_normals[j], turn);
            Vector3Wide.WriteSlot(normal, slot, ref geometry.Normals[block]);

            var centroid = hinge + Vector3.Transform(_centroids[j] - hinge, turn);
            Vector3Wide.WriteSlot(centroid, slot, ref geometry.Centroids[block]);
        }

        // With no flow, only the surface geometry is rewritten.
        if (flow is null) return;

        // The flow's centroids hold the solid panels first, then the sheet panels, then the sheet panels again.
        var centroids = FlowCentroids.Invoke(flow);
        var solid = surface.Solids.Count;
        var sheet = geometry.Count;
        
        for (var j = 0; j < _panels.Length; j++)
        {
            var centroid = hinge + Vector3.Transform(_centroids[j] - hinge, turn);
            // Both copies of a sheet panel are written; with 10 solids and 30 sheets, panel 4 is
            // written at 14 and at 44.
            centroids[solid + _panels[j]] = centroid;
            centroids[solid + sheet + _panels[j]] = centroid;
        }
        
        // Clearing the stored direction makes the flow treat the turned panels as new instead of
        // reusing its last result.
        FlowLastDirection.Invoke(flow) = null;
    }
}
