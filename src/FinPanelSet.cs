/*
 * Captures the aero sheet panels inside a moving surface's box and keeps their corners, edge
 * normals, normal and centroid at the design position. It later writes rotated copies back into
 * the mesh's wide SIMD storage. Select runs once per mesh and box. Pose can run any number of
 * times, because it always turns from the stored design geometry, so turns never accumulate. Pose
 * also reaches two private fields of the flow through Harmony field references: the centroid cache
 * and the last flow direction.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BepuUtilities;
using HarmonyLib;
using KSA.Aero;
using BepuBuffer = BepuUtilities.Memory.Buffer<System.Numerics.Vector3>;

namespace KSAero;

/// <summary>
/// The panels in a box around a moving surface, with their geometry at the
/// design position, so they can be turned in place about the hinge to any
/// deflection without rebuilding the aero mesh.
/// </summary>
public sealed class FinPanelSet
{
	// The flow's cached panel centroids, which must follow the moved panels.
	private static readonly AccessTools.FieldRef<AeroSurfaceFlow, BepuBuffer> FlowCentroids =
		AccessTools.FieldRefAccess<AeroSurfaceFlow, BepuBuffer>("_centroids");

	private static readonly AccessTools.FieldRef<AeroSurfaceFlow, Vector3?> FlowLastDirection =
		AccessTools.FieldRefAccess<AeroSurfaceFlow, Vector3?>("_lastFlowDirection");

	/// <summary>
	/// These are sheet panel indices into the mesh. The arrays below keep the same order, with four
	/// corners and four edge normals per panel.
	/// </summary>
	private readonly int[] _panels;
	private readonly Vector3[] _corners;
	private readonly Vector3[] _edgeNormals;
	private readonly Vector3[] _normals;
	private readonly Vector3[] _centroids;

	private FinPanelSet(int[] panels, Vector3[] corners, Vector3[] edgeNormals, Vector3[] normals, Vector3[] centroids)
	{
		_panels = panels;
		_corners = corners;
		_edgeNormals = edgeNormals;
		_normals = normals;
		_centroids = centroids;
	}

	public int PanelCount => _panels.Length;
	public ReadOnlySpan<int> Panels => _panels;

	/// <summary>
	/// Panels whose centroid is within the box and whose normal is close to
	/// its fold axis (the box's shortest side).
	/// </summary>
	public static FinPanelSet Select(AeroSurface surface, Vector3 center, Quaternion orientation,
		Vector3 halfExtents, float panelWidth)
	{
		// The box's axes in vehicle coordinates, and which is its fold axis.
		Vector3 axisX = Vector3.Transform(Vector3.UnitX, orientation);
		Vector3 axisY = Vector3.Transform(Vector3.UnitY, orientation);
		Vector3 axisZ = Vector3.Transform(Vector3.UnitZ, orientation);
		Span<Vector3> axes = stackalloc Vector3[3] { axisX, axisY, axisZ };
		Span<float> extents = stackalloc float[3] { halfExtents.X, halfExtents.Y, halfExtents.Z };
		// The fold axis is the smallest half extent, and ties go to the lower axis. Half extents
		// (0.5, 0.02, 0.3) pick Y.
		int fold = extents[0] <= extents[1] && extents[0] <= extents[2] ? 0 : extents[1] <= extents[2] ? 1 : 2;

		ref readonly AeroPanelGeometry panels = ref surface.Sheets;
		// Wide storage puts panel i in block i / lane, slot i % lane. With 8 lanes, panel 13 sits
		// in block 1, slot 5.
		int lane = Vector<float>.Count;
		List<int> chosen = [];
		for (int i = 0; i < panels.Count; i++)
		{
			Vector3Wide.ReadSlot(ref panels.Centroids[i / lane], i % lane, out Vector3 centroid);
			Vector3Wide.ReadSlot(ref panels.Normals[i / lane], i % lane, out Vector3 normal);

			Vector3 local = centroid - center;
			bool inside = true;
			for (int axis = 0; axis < 3 && inside; axis++)
			{
				// A quarter panel width of slack on every axis and a little more
				// across the fold, so panels on the box's edge are kept.
				float margin = 0.25f * panelWidth + (axis == fold ? 0.01f : 0f);
				// A panel width of 0.2 gives 0.05 of slack, or 0.06 along the fold axis.
				inside = MathF.Abs(Vector3.Dot(local, axes[axis])) <= extents[axis] + margin;
			}

			// Panels facing either side of the fold plane count, but not
			// sheets meeting it at an angle.
			if (!inside || MathF.Abs(Vector3.Dot(normal, axes[fold])) < 0.95f) continue;
			chosen.Add(i);
		}

		int count = chosen.Count;
		Vector3[] corners = new Vector3[4 * count];
		Vector3[] edgeNormals = new Vector3[4 * count];
		Vector3[] normals = new Vector3[count];
		Vector3[] centroids = new Vector3[count];
		for (int j = 0; j < count; j++)
		{
			int i = chosen[j];
			int block = i / lane;
			int slot = i % lane;
			for (int c = 0; c < 4; c++)
			{
				// Corners and edge normals take four wide entries per block, one per corner, at 4
				// * block + c.
				Vector3Wide.ReadSlot(ref panels.Corners[4 * block + c], slot, out corners[4 * j + c]);
				Vector3Wide.ReadSlot(ref panels.EdgeNormals[4 * block + c], slot, out edgeNormals[4 * j + c]);
			}

			Vector3Wide.ReadSlot(ref panels.Normals[block], slot, out normals[j]);
			Vector3Wide.ReadSlot(ref panels.Centroids[block], slot, out centroids[j]);
		}

		return new FinPanelSet(chosen.ToArray(), corners, edgeNormals, normals, centroids);
	}

	/// <summary>
	/// Turns the panels' geometry about the hinge and keeps the flow's
	/// centroid cache in step.
	/// </summary>
	public void Pose(AeroSurface surface, AeroSurfaceFlow flow, Vector3 hinge, Quaternion turn)
	{
		ref readonly AeroPanelGeometry panels = ref surface.Sheets;
		int lane = Vector<float>.Count;
		for (int j = 0; j < _panels.Length; j++)
		{
			int i = _panels[j];
			int block = i / lane;
			int slot = i % lane;
			for (int c = 0; c < 4; c++)
			{
				// Points turn about the hinge as hinge + turn(p - hinge), while the direction
				// vectors are only rotated.
				Vector3Wide.WriteSlot(hinge + Vector3.Transform(_corners[4 * j + c] - hinge, turn), slot, ref panels.Corners[4 * block + c]);
				Vector3Wide.WriteSlot(Vector3.Transform(_edgeNormals[4 * j + c], turn), slot, ref panels.EdgeNormals[4 * block + c]);
			}

			Vector3Wide.WriteSlot(Vector3.Transform(_normals[j], turn), slot, ref panels.Normals[block]);
			Vector3Wide.WriteSlot(hinge + Vector3.Transform(_centroids[j] - hinge, turn), slot, ref panels.Centroids[block]);
		}

		// Without a flow, only the mesh geometry is moved.
		if (flow is null) return;

		// The flow cache holds the solid panels first, then the sheet panels
		// twice over.
		BepuBuffer centroids = FlowCentroids(flow);
		// With 10 solids and 6 sheets, sheet panel 2 is written at 12 and at 18.
		int solids = surface.Solids.Count;
		int sheets = panels.Count;
		for (int j = 0; j < _panels.Length; j++)
		{
			Vector3 turned = hinge + Vector3.Transform(_centroids[j] - hinge, turn);
			centroids[solids + _panels[j]] = turned;
			centroids[solids + sheets + _panels[j]] = turned;
		}

		// Clear the last flow direction so the flow is worked out afresh.
		FlowLastDirection(flow) = null;
	}
}
