// Stand-in for the flight-computer mod's aero controller (AdvancedFlightComputer): other mods register
// their control surfaces with it as delegates, and it keeps each provider's, to collect, read, command
// and pose the surfaces as the flight computer does.
using KSA;
using KSA.Aero;

namespace AdvancedFlightComputer.Features.AeroControl;

public static class ControlSurfaces
{
    public sealed record Provider(
        Func<Vehicle, IReadOnlyList<(Part Part, string Label, double MinDeg, double MaxDeg, double RateDeg)>> Collect,
        Func<Part, double> Current,
        Action<Part, double> Command,
        Func<Vehicle, Part, Func<Aerodynamics, Action<double>>> Poser);

    /// <summary>The surfaces' providers by name; a provider registering again replaces its entry.</summary>
    public static Dictionary<string, Provider> Providers { get; } = [];

    public static void Register(string provider,
        Func<Vehicle, IReadOnlyList<(Part Part, string Label, double MinDeg, double MaxDeg, double RateDeg)>> collect,
        Func<Part, double> current, Action<Part, double> command,
        Func<Vehicle, Part, Func<Aerodynamics, Action<double>>> poser) =>
        Providers[provider] = new(collect, current, command, poser);
}
