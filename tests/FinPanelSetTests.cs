/*
 * Builds a synthetic aero surface in the packed SIMD layout. It checks that FinPanelSet keeps only
 * the sheet panels that lie inside an oriented box and across its thin axis. It also checks that
 * posing rotates those panels about a hinge from their rest pose, both in the surface and in a
 * flow's centroid copies.
 */
using System.Numerics;
using BepuUtilities;
using BepuUtilities.Memory;
using KSA.Aero;
using KSAero;
using Xunit;

namespace KSAero.Tests;

public class FinPanelSetTests
{
    /// <summary>
    /// Wide buffers pack this many panels per block, so panel i lives in slot i % Lane of block i /
    /// Lane.
    /// </summary>
    private static readonly int Lane = Vector<float>.Count;

    /// <summary>Square panels of side 0.2 about each centroid, in the plane across the normal.</summary>
    private static AeroPanelGeometry Geometry(IReadOnlyList<(Vector3 Centroid, Vector3 Normal)> panels)
    {
        // Rounds up, so 19 panels with a lane of 8 take 3 blocks.
        int blocks = (panels.Count + Lane - 1) / Lane;
        AeroPanelGeometry g = new() { Count = panels.Count, Corners = new(4 * blocks), EdgeNormals = new(4 * blocks), Normals = new(blocks), Centroids = new(blocks) };
        for (int i = 0; i < panels.Count; i++)
        {
            (Vector3 centroid, Vector3 normal) = panels[i];
            // u lies across both the normal and Y; a normal along Y makes that cross product zero,
            // so X is used instead.
            Vector3 u = Vector3.Cross(normal, Vector3.UnitY).LengthSquared() > 0 ? Vector3.Normalize(Vector3.Cross(normal, Vector3.UnitY)) : Vector3.UnitX;
            Vector3 v = Vector3.Cross(normal, u);
            Vector3[] edges = [-v, u, v, -u];
            for (int c = 0; c < 4; c++)
            {
                // Corner c is the centroid plus 0.1 along two adjacent edge directions, which
                // gives a square of side 0.2; corners and edge normals take four consecutive wide
                // entries per block.
                Vector3Wide.WriteSlot(centroid + 0.1f * (edges[c] + edges[(c + 3) % 4]), i % Lane, ref g.Corners[4 * (i / Lane) + c]);
                Vector3Wide.WriteSlot(edges[c], i % Lane, ref g.EdgeNormals[4 * (i / Lane) + c]);
            }
            Vector3Wide.WriteSlot(normal, i % Lane, ref g.Normals[i / Lane]);
            Vector3Wide.WriteSlot(centroid, i % Lane, ref g.Centroids[i / Lane]);
        }
        return g;
    }

    private static Vector3 Read(Buffer<Vector3Wide> wide, int index)
    {
        Vector3Wide.ReadSlot(ref wide[index / Lane], index % Lane, out Vector3 value);
        return value;
    }

    [Fact]
    public void SelectKeepsThePanelsInTheBoxAlongItsThinAxisAndPoseTurnsThemFromRest()
    {
        // A box 2 x 2 x 0.1 about the origin. Every third panel lies in it facing along Z and is
        // kept; the others face along X, or lie beyond the box's edge and its slack of 0.05.
        List<(Vector3, Vector3)> sheets = [];
        // 2 * Lane + 3 panels fill two blocks and part of a third.
        for (int i = 0; i < 2 * Lane + 3; i++)
            sheets.Add((i % 3) switch
            {
                0 => (new Vector3(-0.9f + 0.1f * i, 1.04f, 0.05f), Vector3.UnitZ),
                1 => (new Vector3(0.1f * i - 1, 0, 0), Vector3.UnitX),
                _ => (new Vector3(0, 1.1f, 0), -Vector3.UnitZ),
            });
        // Three solids come first, so sheet i appears in the flow at 3 + i.
        AeroSurface surface = new()
        {
            Solids = Geometry([(Vector3.Zero, Vector3.UnitY), (Vector3.One, Vector3.UnitY), (-Vector3.One, Vector3.UnitY)]),
            Sheets = Geometry(sheets),
        };

        FinPanelSet set = FinPanelSet.Select(surface, Vector3.Zero, Quaternion.Identity, new Vector3(1, 1, 0.05f), 0.2f);

        int[] kept = Enumerable.Range(0, sheets.Count).Where(i => i % 3 == 0).ToArray();
        Assert.Equal(kept, set.Panels.ToArray());

        AeroSurfaceFlow flow = new(surface);
        flow.Update(Vector3.UnitX);
        Vector3 hinge = new(0, 1, 0);
        Quaternion turn = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI / 6);
        // Posing twice with the same turn still yields a single turn, because Pose works from the
        // rest pose rather than the current one.
        set.Pose(surface, null, hinge, turn);
        set.Pose(surface, flow, hinge, turn);

        foreach (int i in kept)
        {
            Vector3 centroid = hinge + Vector3.Transform(sheets[i].Item1 - hinge, turn);
            Assert.True(Vector3.Distance(Vector3.Transform(Vector3.UnitZ, turn), Read(surface.Sheets.Normals, i)) < 1e-5f);
            Assert.True(Vector3.Distance(centroid, Read(surface.Sheets.Centroids, i)) < 1e-5f);
            Assert.Equal(centroid, flow.Centroid(3 + i));
            // The flow keeps two centroids per sheet, at 3 + i and at 3 + Count + i, and both
            // follow the turn.
            Assert.Equal(centroid, flow.Centroid(3 + sheets.Count + i));
        }
        // Panel 1 faces X and was not kept, so it stays unturned.
        Assert.Equal(Vector3.UnitX, Read(surface.Sheets.Normals, 1));
        // After posing with it, the flow holds no last flow direction.
        Assert.Null(flow.LastFlowDirection);
    }
}
