// The host's part of a run: registers KSAero's mod folder and another mod's, builds a vehicle, has
// the loader start the mods, then runs frames in real time while a scripted user works the window.
// With --afc the flight computer is loaded too, and first drives a surface through what KSAero gave it.
using System.Numerics;
using System.Reflection;
using AdvancedFlightComputer.Features.AeroControl;
using BepuUtilities;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using StarMap;

ModLibrary.Add(AppContext.BaseDirectory);
ModLibrary.Add(Path.Combine(AppContext.BaseDirectory, "FlapWorks"));

// A body 4 m long, four fins round its foot turning about their span, and a flap at its head.
Vehicle vehicle = new();
vehicle.Parts.Add(PartWithBox("Body", "Body", new double3(0, 0, 0), 1, 4, 1));
string[] sizes = ["1m", "2m", "3m", "Look3m"];
Part[] blades = new Part[4];
for (int i = 0; i < 4; i++)
{
    doubleQuat yaw = doubleQuat.CreateFromAxisAngle(new double3(0, 1, 0), i * Math.PI / 2);
    Part fin = new(new PartTemplate { Id = "KSAero_Fin" + sizes[i], DisplayName = "Fin " + sizes[i] },
        new double3(0.5, 0, 0).Transform(yaw) + new double3(0, -1.5, 0), yaw);
    fin.AddSubPart(blades[i] = PartWithBox("KSAero_Subpart_FinBlade" + sizes[i], "Fin blade", new double3(0.5, 0, 0), 1, 0.8f, 0.04f));
    vehicle.Parts.Add(fin);
}
Part flap = new(new PartTemplate { Id = "FlapWorks_Flap", DisplayName = "Flap" }, new double3(0.5, 1.2, 0), doubleQuat.Identity);
flap.AddSubPart(PartWithBox("FlapWorks_Subpart_Flap", "Flap leaf", new double3(0.3, 0, 0), 0.6f, 0.03f, 0.8f));
vehicle.Parts.Add(flap);

Universe.CurrentSystem = new CelestialSystem();
Universe.CurrentSystem.All.Add(vehicle);
KSA.Program.ControlledVehicle = vehicle;
bool afc = args.Contains("--afc");
if (afc) Assembly.Load("AdvancedFlightComputer");
ModLoader.LoadAll();
ModLoader.FullyLoaded();
const double dt = 0.02;
if (afc) FlightComputer();

for (int frame = 1; frame <= 350; frame++)
{
    if (frame == 25) Input("drags \"All surfaces\" to 40", () => ImGui.Drag("All surfaces", 40));
    if (frame == 150) Input("drags \"Fin max deflection\" to 20", () => ImGui.Drag("Fin max deflection", 20));
    if (frame == 225) Input("clicks \"Zero all\"", () => ImGui.Click("Zero all"));
    Frame();
    if (frame % 50 == 0)
    {
        Console.WriteLine($"--- {frame * dt:F0} s ---");
        Console.WriteLine(ImGui.FrameText);
        Console.WriteLine(HostLine(blades[0]));
    }
}
ModLoader.UnloadAll();

// One frame, 50 a second: the tick, the aerodynamics the physics asks for, the GUI pass.
void Frame()
{
    Universe.Update(dt);
    _ = vehicle.Parts.Aerodynamics;
    KSA.Program.DrawUi(dt);
    Thread.Sleep(TimeSpan.FromSeconds(dt));
}

// The flight computer collects the surfaces KSAero offers, turns the first one's panels through the
// poser for the vehicle's aerodynamics (at home pose) and back, then commands that surface and reads it
// back as frames run.
void FlightComputer()
{
    ControlSurfaces.Provider ksaero = ControlSurfaces.Providers["KSAero"];
    var surfaces = ksaero.Collect(vehicle);
    foreach (var s in surfaces)
        Console.WriteLine($"afc: collected {s.Label}: {s.MinDeg}..{s.MaxDeg} deg at {s.RateDeg} deg/s");
    (Part first, string label, _, _, _) = surfaces[0];
    Action<double> pose = ksaero.Poser(vehicle, first)(vehicle.Parts.Aerodynamics);
    pose(5);
    Console.WriteLine($"afc: poses {label}'s panels at 5 deg");
    Console.WriteLine(HostLine(blades[0]));
    pose(0);
    Console.WriteLine($"afc: commands {label} to 12 deg");
    ksaero.Command(first, 12);
    for (int frame = 1; frame <= 30; frame++)
    {
        Frame();
        if (frame % 10 == 0) Console.WriteLine($"afc: reads {label} at {ksaero.Current(first):F1} deg");
    }
    Console.WriteLine(HostLine(blades[0]));
    ksaero.Command(first, 0);
}

static void Input(string what, Action input)
{
    Console.WriteLine($"> the user {what}");
    input();
}

// What the host shows of a fin: its blade's turn from home, and the normal of the blade's first
// sheet panel (the first sheet of the mesh), with its turn from the blade's home normal.
string HostLine(Part blade)
{
    Vector3 home = new double3(0, 0, 1).Transform(doubleQuat.Concatenate(blade.Asmb2ParentAsmbSafe, blade.Parent.Asmb2VehicleAsmb)).ToBepu();
    Vector3 now = new double3(0, 0, 1).Transform(blade.Asmb2VehicleAsmb).ToBepu();
    Vector3Wide.ReadSlot(ref vehicle.Parts.Aerodynamics.Mesh.Surface.Sheets.Normals[0], 0, out Vector3 normal);
    return $"host: {blade.Parent.DisplayName} blade at {Degrees(home, now):F1} deg; its aero panels' normal " +
        $"({normal.X:F3}, {normal.Y:F3}, {normal.Z:F3}), {Degrees(home, normal):F1} deg from home";
}

static double Degrees(Vector3 a, Vector3 b) => Math.Acos(Math.Clamp(Vector3.Dot(a, b), -1, 1)) * 180 / Math.PI;

static Part PartWithBox(string id, string name, double3 position, float x, float y, float z)
{
    Part part = new(new PartTemplate { Id = id, DisplayName = name }, position, doubleQuat.Identity);
    part.Modules.Add(new ColliderModule { ShapeTemplate = new BoxColliderTemplate { LengthX = x, LengthY = y, LengthZ = z } });
    return part;
}
