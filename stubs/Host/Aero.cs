// Stand-in for the game's aerodynamics (KSA.Aero). Gather takes one box shape per box collider of
// every part at its current pose, in the vehicle frame. Build cuts each thin box into a grid of sheet
// panels on its mid-plane and every other box into solid panels on its faces, stored SIMD-wide. The
// surface flow keeps the panel centroids it is worked out at.
using System.Numerics;
using System.Runtime.CompilerServices;
using BepuUtilities;
using BepuUtilities.Memory;
using Brutal.Numerics;

namespace KSA.Aero
{
    /// <summary>A box in the vehicle frame.</summary>
    public readonly record struct AeroShape(Vector3 Center, Quaternion Rotation, Vector3 HalfExtents);

    public sealed class AeroShapeSet : List<AeroShape>;

    public sealed class AeroMeshSource
    {
        public AeroShapeSet Shapes { get; } = [];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AeroMeshSource Gather(PartTree tree)
        {
            AeroMeshSource source = new();
            foreach (Part part in tree.Parts)
                foreach (ColliderModule collider in part.Modules.Get<ColliderModule>())
                {
                    if (collider.ShapeTemplate is not BoxColliderTemplate box) continue;
                    doubleQuat asmb2Vehicle = part.Asmb2VehicleAsmb;
                    double3 center = part.PositionVehicleAsmb + collider.PositionPartAsmb.Transform(asmb2Vehicle);
                    Quaternion rotation = Quaternion.Normalize(doubleQuat.Concatenate(collider.Collider2PartAsmb, asmb2Vehicle).ToBepu());
                    source.Shapes.Add(new(center.ToBepu(), rotation,
                        new Vector3(box.LengthX, box.LengthY, box.LengthZ) * (float)(0.5 * collider.Scale)));
                }
            return source;
        }
    }

    public struct AeroPanelSizing
    {
        /// <summary>Panels across the vehicle's widest section.</summary>
        public float PanelsAcrossSection;

        /// <summary>The most panels a mesh may have; the panels grow until it fits.</summary>
        public int MaxPanelCount;
    }

    public sealed class AeroBodySettings
    {
        public AeroPanelSizing Sizing { get; set; } = new() { PanelsAcrossSection = 16, MaxPanelCount = 6000 };
    }

    /// <summary>
    /// Panels of four corners in SIMD-wide blocks: panel i sits in block i / lane, slot i % lane, with
    /// its corners and edge normals at 4 * block + corner.
    /// </summary>
    public struct AeroPanelGeometry
    {
        public int Count;
        public Buffer<Vector3Wide> Corners;
        public Buffer<Vector3Wide> EdgeNormals;
        public Buffer<Vector3Wide> Normals;
        public Buffer<Vector3Wide> Centroids;
    }

    public sealed class AeroSurface
    {
        public AeroPanelGeometry Solids;
        public AeroPanelGeometry Sheets;
    }

    public sealed class AeroMesh
    {
        private readonly record struct Panel(int Shape, Vector3 C0, Vector3 C1, Vector3 C2, Vector3 C3, Vector3 Normal);

        public AeroSurface Surface { get; } = new();
        public float PanelWidth { get; private set; }

        /// <summary>The shape each solid panel was cut from.</summary>
        public int[] SolidPanels { get; private set; }

        /// <summary>The shape each sheet panel was cut from.</summary>
        public int[] SheetPanels { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AeroMesh Build(AeroShapeSet all, AeroBodySettings settings)
        {
            float widest = all.Select(s => 2 * MathF.Max(s.HalfExtents.X, MathF.Max(s.HalfExtents.Y, s.HalfExtents.Z))).DefaultIfEmpty(1f).Max();
            float width = widest / settings.Sizing.PanelsAcrossSection;
            List<Panel> solids = [], sheets = [];
            while (true)
            {
                solids.Clear();
                sheets.Clear();
                for (int i = 0; i < all.Count; i++) Cut(i, all[i], width, solids, sheets);
                if (solids.Count + sheets.Count <= settings.Sizing.MaxPanelCount) break;
                width *= 1.25f;
            }

            AeroMesh mesh = new() { PanelWidth = width, SolidPanels = [.. solids.Select(p => p.Shape)], SheetPanels = [.. sheets.Select(p => p.Shape)] };
            mesh.Surface.Solids = Store(solids);
            mesh.Surface.Sheets = Store(sheets);
            return mesh;
        }

        /// <summary>A box under a tenth as thick as it is long is a sheet.</summary>
        private static void Cut(int shape, AeroShape box, float width, List<Panel> solids, List<Panel> sheets)
        {
            Span<Vector3> axes = [Vector3.Transform(Vector3.UnitX, box.Rotation), Vector3.Transform(Vector3.UnitY, box.Rotation), Vector3.Transform(Vector3.UnitZ, box.Rotation)];
            Span<float> half = [box.HalfExtents.X, box.HalfExtents.Y, box.HalfExtents.Z];
            int thin = half[0] <= half[1] && half[0] <= half[2] ? 0 : half[1] <= half[2] ? 1 : 2;
            if (half[thin] < 0.1f * MathF.Max(half[0], MathF.Max(half[1], half[2])))
            {
                int u = (thin + 1) % 3, v = (thin + 2) % 3;
                Face(shape, box.Center, axes[u], half[u], axes[v], half[v], width, sheets);
                return;
            }

            for (int k = 0; k < 3; k++)
            {
                int u = (k + 1) % 3, v = (k + 2) % 3;
                Face(shape, box.Center + axes[k] * half[k], axes[u], half[u], axes[v], half[v], width, solids);
                Face(shape, box.Center - axes[k] * half[k], axes[v], half[v], axes[u], half[u], width, solids);
            }
        }

        /// <summary>
        /// A grid over the face center ± a u ± b v (u, v unit axes), facing u × v, with corners
        /// counter-clockwise about it.
        /// </summary>
        private static void Face(int shape, Vector3 center, Vector3 u, float a, Vector3 v, float b, float width, List<Panel> into)
        {
            int nu = Math.Max(1, (int)MathF.Ceiling(2 * a / width)), nv = Math.Max(1, (int)MathF.Ceiling(2 * b / width));
            Vector3 normal = Vector3.Normalize(Vector3.Cross(u, v));
            for (int i = 0; i < nu; i++)
                for (int j = 0; j < nv; j++)
                {
                    Vector3 Corner(int di, int dj) => center + u * (a * (2f * (i + di) / nu - 1)) + v * (b * (2f * (j + dj) / nv - 1));
                    into.Add(new(shape, Corner(0, 0), Corner(1, 0), Corner(1, 1), Corner(0, 1), normal));
                }
        }

        private static AeroPanelGeometry Store(List<Panel> panels)
        {
            int lane = Vector<float>.Count, blocks = (panels.Count + lane - 1) / lane;
            AeroPanelGeometry g = new()
            {
                Count = panels.Count, Corners = new(4 * blocks), EdgeNormals = new(4 * blocks),
                Normals = new(blocks), Centroids = new(blocks),
            };
            for (int i = 0; i < panels.Count; i++)
            {
                Panel p = panels[i];
                int block = i / lane, slot = i % lane;
                Vector3[] corners = [p.C0, p.C1, p.C2, p.C3];
                for (int c = 0; c < 4; c++)
                {
                    Vector3Wide.WriteSlot(corners[c], slot, ref g.Corners[4 * block + c]);
                    Vector3 edge = corners[(c + 1) % 4] - corners[c];
                    Vector3Wide.WriteSlot(Vector3.Normalize(Vector3.Cross(edge, p.Normal)), slot, ref g.EdgeNormals[4 * block + c]);
                }
                Vector3Wide.WriteSlot(p.Normal, slot, ref g.Normals[block]);
                Vector3Wide.WriteSlot((p.C0 + p.C1 + p.C2 + p.C3) / 4, slot, ref g.Centroids[block]);
            }
            return g;
        }
    }

    public sealed class Aerodynamics(AeroMesh mesh)
    {
        private AeroSurfaceFlow _flow;

        public AeroMesh Mesh { get; } = mesh;

        public AeroSurfaceFlow GetSurfaceFlow() => _flow ??= new AeroSurfaceFlow(Mesh.Surface);
    }

    public sealed class AeroSurfaceFlow
    {
        /// <summary>Where the flow is worked out: each solid panel's centroid, then each sheet panel's once per face.</summary>
        private readonly Buffer<Vector3> _centroids;

        /// <summary>The direction the flow was last worked out for; null when it must be worked out afresh.</summary>
        private Vector3? _lastFlowDirection;

        public AeroSurfaceFlow(AeroSurface surface)
        {
            int solids = surface.Solids.Count, sheets = surface.Sheets.Count, lane = Vector<float>.Count;
            _centroids = new(solids + 2 * sheets);
            for (int i = 0; i < solids; i++)
                Vector3Wide.ReadSlot(ref surface.Solids.Centroids[i / lane], i % lane, out _centroids[i]);
            for (int i = 0; i < sheets; i++)
            {
                Vector3Wide.ReadSlot(ref surface.Sheets.Centroids[i / lane], i % lane, out _centroids[solids + i]);
                _centroids[solids + sheets + i] = _centroids[solids + i];
            }
        }

        public Vector3? LastFlowDirection => _lastFlowDirection;

        public Vector3 Centroid(int index) => _centroids[index];

        /// <summary>Works the flow out for a direction; the stand-in only records it.</summary>
        public void Update(Vector3 flowDirection) => _lastFlowDirection = flowDirection;
    }
}
