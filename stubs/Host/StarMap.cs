// Stand-in for the game's code-mod loader (StarMap): the interface a mod's entry class implements,
// and a loader that finds that class in the assembly named like each enabled mod and calls it.
using System.Reflection;
using KSA;
using StarMap.API;

namespace StarMap.API
{
    public interface IStarMapMod
    {
        bool ImmediateUnload { get; }
        void OnImmediateLoad();
        void OnFullyLoaded();
        void Unload();
    }
}

namespace StarMap
{
    public static class ModLoader
    {
        public static List<IStarMapMod> Loaded { get; } = [];

        /// <summary>Creates and immediately loads each enabled mod's entry class; a mod without an assembly is data only.</summary>
        public static void LoadAll()
        {
            foreach (ModEntry mod in ModLibrary.Manifest.Mods.Where(m => m.Enabled))
            {
                string path = Path.Combine(mod.DirectoryPath, mod.Id + ".dll");
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == mod.Id)
                    ?? (File.Exists(path) ? Assembly.LoadFrom(path) : null);
                foreach (Type type in assembly?.GetTypes().Where(t => t.IsClass && typeof(IStarMapMod).IsAssignableFrom(t)) ?? [])
                {
                    IStarMapMod entry = (IStarMapMod)Activator.CreateInstance(type);
                    entry.OnImmediateLoad();
                    if (entry.ImmediateUnload) entry.Unload();
                    else Loaded.Add(entry);
                }
            }
        }

        /// <summary>The game has loaded.</summary>
        public static void FullyLoaded() => Loaded.ForEach(m => m.OnFullyLoaded());

        public static void UnloadAll()
        {
            Loaded.ForEach(m => m.Unload());
            Loaded.Clear();
        }
    }
}
