/*
 * Turns the surface declarations that mods ship into the installed surface table, and gives
 * vehicles carrying a declared surface a finer aerodynamic mesh. LoadFromMods gathers each enabled
 * mod's file, with KSAero's first. ReadAll loads those files in that order, and Read validates
 * each Fin or Flap element, refusing a subpart id that an earlier file already claimed. The result
 * goes to SurfaceSpecs.Install, and every problem is logged as a warning rather than stopping the
 * load. At mesh time GatherPostfix marks the shape set of any part tree holding a surface part,
 * and BuildPrefix swaps in denser settings when that same set is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;
using Brutal.Logging;
using Brutal.Numerics;
using HarmonyLib;
using KSA;
using KSA.Aero;

namespace KSAero;

/// <summary>
/// Reads the surface declarations mods keep in <c>KSAeroSurfaces.xml</c>. Where an axis is and
/// how far a surface deflects is an edit to that file and a relaunch, not a recompile.
/// </summary>
public static class SurfaceCatalog
{
    /// <summary>The one file every mod keeps its surface declarations in.</summary>
    public const string FileName = "KSAeroSurfaces.xml";

    /// <summary>
    /// Reads every file it is given — (owning mod, full path) pairs — into a <c>Subpart Id</c>
    /// → spec table. A second declaration of an id is dropped, because two mods naming the same
    /// subpart is a conflict neither was shown; whichever file comes first keeps its claim.
    /// </summary>
    public static Dictionary<string, SurfaceSpec> ReadAll(IEnumerable<(string Mod, string Path)> files,
        List<string> problems, Dictionary<string, int> countBySource = null)
    {
        // Both tables span all files: table maps a subpart id to its spec, and declaredBy records
        // which source claimed it. Sharing them across iterations is what makes the earliest file
        // win a duplicate id.
        Dictionary<string, SurfaceSpec> table = new(StringComparer.Ordinal);
        Dictionary<string, string> declaredBy = new(StringComparer.Ordinal);
        foreach ((string source, string path) in files)
        {
            XDocument doc;
            try
            {
                // SetLineInfo lets Read report each bad element's line; without it the reported
                // line would be 0.
                doc = XDocument.Load(path, LoadOptions.SetLineInfo);
            }
            catch (Exception e)
            {
                // Any load failure, whether a missing file, an access error or malformed XML,
                // costs only this file. The source then gets no entry in countBySource.
                problems.Add($"{source}: {FileName} could not be read: {e.Message}");
                continue;
            }

            int loaded = Read(doc, source, table, declaredBy, problems);
            if (countBySource != null)
                countBySource[source] = loaded;
        }
        return table;
    }

    /// <summary>Reads one document into <paramref name="table"/>, returning how many surfaces it added.</summary>
    public static int Read(XDocument doc, string source, Dictionary<string, SurfaceSpec> table,
        Dictionary<string, string> declaredBy, List<string> problems)
    {
        XElement root = doc.Root;
        // A document with any other root contributes nothing, and loading carries on with the next
        // file.
        if (root == null || root.Name.LocalName != "KSAeroSurfaces")
        {
            problems.Add($"{source}: {FileName} has no <KSAeroSurfaces> root");
            return 0;
        }

        int added = 0;
        foreach (XElement element in root.Elements())
        {
            // XObject implements IXmlLineInfo explicitly; the line is recorded because Load
            // was given SetLineInfo.
            string where = $"{source}: <{element.Name.LocalName}> at line " +
                $"{((IXmlLineInfo)element).LineNumber}";
            SurfaceSpec spec;
            try
            {
                // Names are matched against the enum member names, so the element must be spelled
                // exactly Fin or Flap. Any other name yields null and is reported below.
                spec = element.Name.LocalName switch
                {
                    nameof(SurfaceKind.Fin) => FinOf(element),
                    nameof(SurfaceKind.Flap) => FlapOf(element),
                    _ => null,
                };
            }
            catch (FormatException e)
            {
                // Num and Vec throw FormatException for an unparsable attribute or a zero axis.
                // The message is prefixed with the element's location, and only this element is
                // skipped.
                problems.Add($"{where}: {e.Message}");
                continue;
            }

            if (spec == null)
            {
                problems.Add($"{where}: not a surface kind KSAero knows (Fin, Flap)");
                continue;
            }
            // Zero must lie strictly inside the travel, so a range such as 0..45 fails. For a flap
            // this means RestFoldDeg must lie strictly between 0 and FoldRangeDeg: the defaults 90
            // and 60 give -60..30 and pass, while RestFoldDeg 0 gives a minimum of -0 and is
            // refused.
            if (!(spec.MinDeg < 0 && spec.MaxDeg > 0) || !(spec.RateDegS > 0))
            {
                problems.Add($"{where}: the rest pose (0) must lie inside the range " +
                    $"({spec.MinDeg}..{spec.MaxDeg} deg) and the rate ({spec.RateDegS} deg/s) be positive");
                continue;
            }

            // The explicit string cast of a missing Id attribute yields null rather than throwing,
            // so an Id-less Subpart is reported in the loop below.
            List<string> subparts = element.Elements("Subpart")
                .Select(s => (string)s.Attribute("Id")).ToList();
            if (subparts.Count == 0)
                problems.Add($"{where}: lists no <Subpart Id=\"...\"/>");
            foreach (string id in subparts)
            {
                if (string.IsNullOrWhiteSpace(id))
                {
                    problems.Add($"{where}: a <Subpart> has no Id");
                }
                else if (declaredBy.TryGetValue(id, out string owner))
                {
                    // The check also covers ids seen earlier in the same file, so a Subpart
                    // repeated within one declaration is reported against its own source.
                    problems.Add($"{where}: {id} is already declared by {owner}; that declaration stands");
                }
                else
                {
                    // Every subpart listed by one element gets the same spec instance, so a later
                    // change to its limits or rate applies to all of them.
                    table[id] = spec;
                    declaredBy[id] = source;
                    added++;
                }
            }
        }
        return added;
    }

    /// <summary>
    /// A fin: one hinge axis through one pivot, symmetric about the rest pose unless
    /// <c>MinDeg</c> is given. A mod that writes nothing but its subparts still gets the
    /// default fin.
    /// </summary>
    private static SurfaceSpec FinOf(XElement e)
    {
        // MinDeg defaults to the negated MaxDeg: MaxDeg="30" alone gives -30..30, while
        // MaxDeg="30" with MinDeg="-10" gives -10..30.
        double maxDeg = Num(e, "MaxDeg", SurfaceSpecs.FinMaxDeg);
        return new SurfaceSpec(SurfaceKind.Fin, Vec(e, "Axis", double3.UnitX), Vec(e, "Pivot", double3.Zero),
            minDeg: Num(e, "MinDeg", -maxDeg), maxDeg: maxDeg,
            rateDegS: Num(e, "RateDegS", SurfaceSpecs.FinRateDegS));
    }

    /// <summary>A flap: a hinge axis and a resting pose somewhere along it.</summary>
    private static SurfaceSpec FlapOf(XElement e)
    {
        double foldRange = Num(e, "FoldRangeDeg", SurfaceSpecs.FlapFoldRangeDeg);
        double restFold = Num(e, "RestFoldDeg", SurfaceSpecs.FlapRestFoldDeg);
        // Travel is measured from the rest fold: with FoldRangeDeg 90 and RestFoldDeg 60 the
        // deflection runs -60..30, so the fold angle, RestFoldDeg plus deflection, spans 0..90.
        return new SurfaceSpec(SurfaceKind.Flap, Vec(e, "Axis", double3.UnitZ), Vec(e, "Pivot", double3.Zero),
            minDeg: -restFold, maxDeg: foldRange - restFold,
            rateDegS: Num(e, "RateDegS", SurfaceSpecs.FlapRateDegS), restFoldDeg: restFold);
    }

    private static double Num(XElement e, string name, double fallback)
    {
        XAttribute a = e.Attribute(name);
        if (a == null)
            return fallback;
        // InvariantCulture keeps "1.5" meaning one and a half whatever the machine's locale.
        // IsFinite rejects the NaN and Infinity spellings that TryParse accepts, so a spec never
        // carries a non-finite value.
        if (!double.TryParse(a.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ||
            !double.IsFinite(v))
            throw new FormatException($"{name}=\"{a.Value}\" is not a number");
        return v;
    }

    /// <summary>An optional <c>&lt;Axis X=".." Y=".." Z=".."/&gt;</c> child; absent, <paramref name="fallback"/> is returned. A zero axis is rejected.</summary>
    private static double3 Vec(XElement e, string child, double3 fallback)
    {
        XElement c = e.Element(child);
        if (c == null)
            return fallback;
        // Missing components are zero, so <Axis Y="1"/> gives (0, 1, 0).
        double3 v = new(Num(c, "X", 0), Num(c, "Y", 0), Num(c, "Z", 0));
        // Only the axis must be non-zero, because SurfaceSpec normalizes it; a zero pivot is
        // simply a hinge through the part origin.
        if (v.X == 0 && v.Y == 0 && v.Z == 0 && child == "Axis")
            throw new FormatException($"<{child}> is zero");
        return v;
    }

    /// <summary>
    /// Reads every enabled mod's file and installs the surfaces they declared. KSAero's own file
    /// is read first, so where two mods name the same subpart, KSAero's declaration is the one
    /// that stands.
    /// </summary>
    internal static void LoadFromMods()
    {
        List<(string Mod, string Path)> files = new();
        // OrderBy is stable, so KSAero sorts first and the other enabled mods keep their manifest
        // order, which decides who wins a duplicate id.
        foreach (ModEntry mod in KSA.ModLibrary.Manifest.Mods.Where(m => m.Enabled)
            .OrderBy(m => m.Id == Info.Id ? 0 : 1))
        {
            string directory = KSA.ModLibrary.Find(mod.Id)?.DirectoryPath;
            // A mod that cannot be located, or that ships no file, is skipped without a warning.
            if (string.IsNullOrEmpty(directory))
                continue;
            string path = Path.Combine(directory, FileName);
            if (File.Exists(path))
                files.Add((mod.Id, path));
        }

        List<string> problems = new();
        Dictionary<string, int> countBySource = new();
        // Install replaces the whole table, so a declaration removed from every file is gone after
        // the next load.
        SurfaceSpecs.Install(ReadAll(files, problems, countBySource));

        // Problems are logged only after installing, so a bad declaration never blocks the good
        // ones.
        foreach (string problem in problems)
            DefaultCategory.Log.Warning($"[KSAero] {problem}");
        string sources = countBySource.Count == 0 ? "none" :
            string.Join(", ", countBySource.Select(kv => $"{kv.Key} {kv.Value}"));
        // This counts subpart ids rather than declarations, because one declaration can list
        // several subparts.
        DefaultCategory.Log.Info($"[KSAero] {SurfaceSpecs.ByMovingSubpart.Count} surface subparts declared ({sources}).");
    }
}

/// <summary>
/// Gives vehicles that carry a declared surface a finer aero mesh. <see cref="GatherPostfix"/>
/// marks the shape set gathered from any part tree holding a surface, and
/// <see cref="BuildPrefix"/> swaps the build settings of a marked set for
/// <see cref="Settings"/> at <see cref="PanelsAcross"/>; every other vehicle keeps the stock budget.
/// </summary>
public static class SurfaceMeshing
{
    /// <summary>The panels across a section when a vehicle carries one of our surfaces.</summary>
    public const float PanelsAcross = 32f;

    public const int MaxPanels = 24000;

    /// <summary>
    /// Stock settings with <paramref name="panelsAcross"/> panels across each section, and the
    /// panel ceiling grown with the square of that increase so the finer rings are not starved.
    /// At or below the stock budget the stock settings are returned unchanged.
    /// </summary>
    public static AeroBodySettings Settings(float panelsAcross)
    {
        AeroBodySettings settings = new();
        // A request at or below the stock density returns the stock settings untouched.
        if (panelsAcross <= settings.Sizing.PanelsAcrossSection)
            return settings;
        // The panel grid gets finer in both directions, so the ceiling grows with the square of
        // scale. Doubling the panels across quadruples MaxPanelCount, and Math.Max keeps the
        // ceiling from dropping below the stock value.
        float scale = panelsAcross / settings.Sizing.PanelsAcrossSection;
        AeroPanelSizing sizing = settings.Sizing;
        sizing.PanelsAcrossSection = panelsAcross;
        sizing.MaxPanelCount = Math.Max(settings.Sizing.MaxPanelCount,
            (int)(settings.Sizing.MaxPanelCount * scale * scale));
        settings.Sizing = sizing;
        return settings;
    }

    internal static void GatherPostfix(PartTree tree, AeroMeshSource __result)
    {
        // This runs after the mesh source is gathered, with Harmony passing the original's return
        // value as __result. A null result or a null shape set leaves nothing to mark.
        if (__result?.Shapes == null)
            return;
        foreach (Part part in tree.Parts)
            if (SurfaceActuators.IsSurface(part))
            {
                // One surface part is enough to mark the set, so the scan stops there. AddOrUpdate
                // does not throw when the same set is marked again, and only the set's presence is
                // read later.
                Marked.AddOrUpdate(__result.Shapes, Marked);
                return;
            }
    }

    internal static void BuildPrefix(AeroShapeSet all, ref AeroBodySettings settings)
    {
        // This runs before the build and overwrites the settings argument through ref, so only
        // sets marked by GatherPostfix get the finer mesh.
        if (all != null && Marked.TryGetValue(all, out _))
            settings = Settings(PanelsAcross);
    }

    /// <summary>
    /// The table holds its keys weakly, so a mark does not keep a discarded vehicle's shape set
    /// alive, and the entry goes with that set.
    /// </summary>
    private static readonly ConditionalWeakTable<AeroShapeSet, object> Marked = new();
}
