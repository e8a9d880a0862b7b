/*
 * Loads an optional invisibility implementation from a DLL beside the plugin and forwards calls to
 * it through IAdminInvisibilityModule. Initialize accepts the assembly only if its name and
 * version match the plugin's and its contract version is 1. Any failure is logged and leaves the
 * properties false or empty and the calls as no-ops. Dispose releases and clears the module, after
 * which Initialize can load it again.
 */
using System;
using System.IO;
using System.Reflection;

namespace ValheimAdminTool
{
    // Optional invisibility module, loaded by reflection from a separate DLL.
    // It may be absent, unsupported, or unloadable.
    internal static class AdminInvisibilityModule
    {
        /// <summary>
        /// Assigned only after a successful Initialize, so null means the module is absent or was
        /// rejected.
        /// </summary>
        private static IAdminInvisibilityModule module;
        internal static bool Loaded { get { return module != null; } }
        internal static bool Available { get { return module != null && module.Available; } }
        internal static bool Active { get { return module != null && module.Active; } }
        internal static string Status { get { return module == null ? "" : module.Status; } }

        // Never let the base plugin hard-reference the optional module. If it is
        // incompatible, only the invisibility cheat remains unavailable.
        internal static void Initialize()
        {
            if (module != null) return;

            // A missing file is a normal case and returns without logging.
            string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "VAT.Invisibility.dll");
            if (!File.Exists(path)) return;

            IAdminInvisibilityModule loaded = null;
            try
            {
                Assembly assembly = Assembly.LoadFrom(path);
                if (assembly.GetName().Name != "VAT.Invisibility" ||
                    assembly.GetName().Version != typeof(Plugin).Assembly.GetName().Version)
                    throw new InvalidOperationException("Install the VAT.Invisibility DLL matching this VAT version.");

                Type implementation = assembly.GetType("ValheimAdminTool.InvisibilityModule", true);
                // The true argument allows a non-public parameterless constructor.
                loaded = (IAdminInvisibilityModule)Activator.CreateInstance(implementation, true);
                if (loaded.ContractVersion != 1) throw new InvalidOperationException("Unsupported invisibility module contract.");

                // A module whose initialization fails is disposed below.
                loaded.Initialize();
                module = loaded;
                Plugin.Instance?.Log.LogInfo("Optional VAT invisibility module loaded.");
            }
            catch (Exception error)
            {
                // Dispose errors are swallowed so that the original load error is the one logged.
                try { if (loaded != null) loaded.Dispose(); } catch { }
                Plugin.Instance?.Log.LogError("Optional invisibility module could not load; feature remains unavailable: " + error);
            }
        }

        internal static void Set(bool enabled) { if (module != null) module.Set(enabled); }
        internal static void Update() { if (module != null) module.Update(); }

        internal static void Dispose()
        {
            // The module is cleared even when Dispose throws, though the exception still
            // propagates to the caller.
            try { if (module != null) module.Dispose(); }
            finally { module = null; }
        }
    }

    // Contract of the optional VAT.Invisibility module.
    public interface IAdminInvisibilityModule
    {
        /// <summary>
        /// Initialize rejects any implementation that doesn't report 1.
        /// </summary>
        int ContractVersion { get; }
        bool Available { get; }
        bool Active { get; }
        string Status { get; }
        void Initialize();
        void Set(bool enabled);
        void Update();
        void Dispose();
    }
}
