// Stand-in for the game (KSA): its clock and frame calls, the mod library, vehicles, and parts with
// their subparts and colliders. Universe.Update, Program.DrawUi and the PartTree.Aerodynamics getter
// are the calls KSAero patches, so none of them is inlined.
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA.Aero;

namespace KSA
{
    public static class Universe
    {
        private static double _elapsedSeconds;

        public static CelestialSystem CurrentSystem { get; set; }

        public static double GetElapsedSeconds() => _elapsedSeconds;

        /// <summary>One simulation tick.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Update(double dt) => _elapsedSeconds += dt;
    }

    public sealed class CelestialSystem
    {
        /// <summary>Every body of the system, vehicles among them.</summary>
        public List<object> All { get; } = [];
    }

    public static class Program
    {
        public static Vehicle ControlledVehicle { get; set; }

        /// <summary>The GUI pass of one frame.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawUi(double dt) => ImGui.NewFrame();
    }

    public sealed class ModEntry
    {
        public string Id { get; init; }
        public bool Enabled { get; set; } = true;
        public string DirectoryPath { get; init; }
    }

    public sealed class ModManifest
    {
        public List<ModEntry> Mods { get; } = [];
    }

    public static class ModLibrary
    {
        public static ModManifest Manifest { get; } = new();

        public static ModEntry Find(string id) => Manifest.Mods.FirstOrDefault(m => m.Id == id);

        /// <summary>Adds the mod kept in <paramref name="directoryPath"/>, named by its mod.toml.</summary>
        public static void Add(string directoryPath)
        {
            string toml = File.ReadAllText(Path.Combine(directoryPath, "mod.toml"));
            string name = Regex.Match(toml, "^name\\s*=\\s*\"([^\"]+)\"", RegexOptions.Multiline).Groups[1].Value;
            Manifest.Mods.Add(new ModEntry { Id = name, DirectoryPath = directoryPath });
        }
    }

    public sealed class Vehicle
    {
        public PartTree Parts { get; } = new();
        public bool IsDisposed { get; set; }
    }

    public sealed class PartTree
    {
        private Aerodynamics _aerodynamics;

        /// <summary>Every part of the vehicle, subparts included, each after its parent.</summary>
        public Part[] Parts { get; private set; } = [];
        public bool IsDisposed { get; set; }

        /// <summary>Adds a part with its subparts; the aerodynamics are built anew on the next request.</summary>
        public void Add(Part part)
        {
            Parts = [.. Parts, part, .. part.SubParts];
            _aerodynamics = null;
        }

        public Aerodynamics Aerodynamics
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _aerodynamics ??= new Aerodynamics(AeroMesh.Build(AeroMeshSource.Gather(this).Shapes, new AeroBodySettings()));
        }
    }

    public sealed class PartTemplate
    {
        public string Id { get; init; }
        public string DisplayName { get; init; }
    }

    /// <summary>
    /// A part, or a subpart of one. A top-level part's parent assembly is the vehicle's; a subpart's
    /// offset is scaled by its parent's scale. The Safe pose is the one the part was built with.
    /// </summary>
    public sealed class Part(PartTemplate template, double3 position, doubleQuat rotation)
    {
        public PartTemplate Template { get; } = template;
        public string DisplayName => Template.DisplayName;
        public Part Parent { get; private set; }
        public bool IsSubPart => Parent is not null;
        public Part[] SubParts { get; private set; } = [];
        public ModuleList Modules { get; } = new([]);
        public ModuleList SubtreeModules => new([.. Modules.All, .. SubParts.SelectMany(s => s.SubtreeModules.All)]);
        public double3 Scale { get; set; } = new(1, 1, 1);

        public double3 PositionParentAsmb { get; set; } = position;
        public double3 PositionParentAsmbSafe { get; } = position;
        public doubleQuat Asmb2ParentAsmb { get; set; } = rotation;
        public doubleQuat Asmb2ParentAsmbSafe { get; } = rotation;

        public double3 PositionVehicleAsmb => Parent is null ? PositionParentAsmb :
            Parent.PositionVehicleAsmb + new double3(PositionParentAsmb.X * Parent.Scale.X,
                PositionParentAsmb.Y * Parent.Scale.Y, PositionParentAsmb.Z * Parent.Scale.Z).Transform(Parent.Asmb2VehicleAsmb);

        public doubleQuat Asmb2VehicleAsmb => Parent is null ? Asmb2ParentAsmb :
            doubleQuat.Concatenate(Asmb2ParentAsmb, Parent.Asmb2VehicleAsmb);

        public void AddSubPart(Part subPart)
        {
            subPart.Parent = this;
            SubParts = [.. SubParts, subPart];
        }

        /// <summary>The stand-in keeps no bounds: its aerodynamics read the colliders.</summary>
        public void UpdateBounds() { }
    }

    public sealed class ModuleList(IEnumerable<object> modules)
    {
        private readonly List<object> _modules = [.. modules];

        public IEnumerable<object> All => _modules;

        public void Add(object module) => _modules.Add(module);

        public Span<T> Get<T>() => _modules.OfType<T>().ToArray();
    }

    public abstract class ColliderTemplate;

    public sealed class BoxColliderTemplate : ColliderTemplate
    {
        public float LengthX { get; init; }
        public float LengthY { get; init; }
        public float LengthZ { get; init; }
    }

    public sealed class ColliderModule
    {
        public ColliderTemplate ShapeTemplate { get; init; }
        public double3 PositionPartAsmb { get; init; }
        public doubleQuat Collider2PartAsmb { get; init; } = doubleQuat.Identity;
        public double Scale { get; init; } = 1;

        /// <summary>Set when the part moved, so the physics rebuilds the collider.</summary>
        public bool NeedsColliderUpdate { get; set; }
    }
}
