/*
 * Holds the default fin and flap parameters the catalog falls back on, along with the single
 * installed table of declared surfaces. Install swaps in a fresh ordinal-keyed copy, and Of, All
 * and ByMovingSubpart read whichever table was last installed. Until Install runs the table is
 * empty, so Of returns null for every id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KSAero;

/// <summary>
/// Default surface parameters, and the installed table of declared surfaces keyed by subpart id.
/// </summary>
public static class SurfaceSpecs
{
    /// <summary>Default fin travel (±) in degrees.</summary>
    public const double FinMaxDeg = 45.0;

    /// <summary>Default fin slew rate, degrees per second.</summary>
    public const double FinRateDegS = 30.0;

    /// <summary>
    /// A fin hinged about +X through the origin, with symmetric travel of ±<paramref name="maxDeg"/>.
    /// </summary>
    public static SurfaceSpec Fin(double maxDeg = FinMaxDeg, double rateDegS = FinRateDegS)
        => new(SurfaceKind.Fin,
            axisPart: new Brutal.Numerics.double3(1, 0, 0),  // the authored axis, unit length
            pivotPart: new Brutal.Numerics.double3(0, 0, 0),
            minDeg: -maxDeg, maxDeg: maxDeg, rateDegS: rateDegS);

    /// <summary>Default flap fold range, in degrees.</summary>
    public const double FlapFoldRangeDeg = 90.0;

    /// <summary>Default flap fold angle at zero deflection, in degrees.</summary>
    public const double FlapRestFoldDeg = 60.0;

    /// <summary>Default flap slew rate, degrees per second.</summary>
    public const double FlapRateDegS = 30.0;

    /// <summary>The installed surfaces, keyed by subpart template id.</summary>
    public static IReadOnlyDictionary<string, SurfaceSpec> ByMovingSubpart => _byMovingSubpart;

    /// <summary>Replaces the installed surfaces with a copy of <paramref name="surfaces"/>.</summary>
    public static void Install(IReadOnlyDictionary<string, SurfaceSpec> surfaces) =>
        _byMovingSubpart = new Dictionary<string, SurfaceSpec>(surfaces, StringComparer.Ordinal);

    /// <summary>The spec declared for a subpart template id, or null.</summary>
    public static SurfaceSpec Of(string subpartTemplateId) =>
        _byMovingSubpart.TryGetValue(subpartTemplateId, out SurfaceSpec spec) ? spec : null;

    /// <summary>Every distinct installed spec.</summary>
    public static IEnumerable<SurfaceSpec> All() => _byMovingSubpart.Values.Distinct();

    /// <summary>
    /// Install replaces this reference rather than editing the dictionary, and volatile makes a
    /// newly installed table visible to other threads; a reader holding the old table still sees a
    /// complete one. The copy shares the spec instances, and SurfaceSpec does not override
    /// equality. As a result, All's Distinct collapses the subparts of one declaration to a single
    /// spec.
    /// </summary>
    private static volatile IReadOnlyDictionary<string, SurfaceSpec> _byMovingSubpart =
        new Dictionary<string, SurfaceSpec>(StringComparer.Ordinal);
}
