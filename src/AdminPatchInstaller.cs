namespace ValheimAdminTool {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using HarmonyLib;

  // HarmonyLib intentionally aborts a type if any method in it cannot be patched
  // (e.g. a compiler-generated or changed game method). Group feature patches by
  // their C# type so an unavailable feature disables only that feature.
  internal static class AdminPatchInstaller {
    internal static void Install (Harmony harmony, Action<string> warning, Action<string> error) {
      var types = typeof(Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false)).ToArray();
      // Patch critical lifecycle/network routes before optional features; the
      // guarded feature pass below still keeps an unavailable optional route local.
      foreach (var type in types.Where(t => t.Namespace != "ValheimAdminTool.Patches"))
        harmony.CreateClassProcessor(type).Patch();
      // Only types in the Patches namespace are treated as optional and may fail without stopping
      // startup.
      int failed = InstallFeatures(harmony, types.Where(t =>
        t.Namespace == "ValheimAdminTool.Patches"), warning, error);
      if (failed > 0) warning($"VAT started with {failed} unavailable patch group(s). Unaffected features remain available; see the preceding patch diagnostics.");
    }

    internal static int InstallFeatures (Harmony harmony, IEnumerable<Type> types, Action<string> warning,
      Action<string> error) {
      int failures = 0;
      foreach (var type in types) {
        try {
          harmony.CreateClassProcessor(type).Patch();
        } catch (Exception ex) {
          ++failures;
          // The failing processor may have succeeded on an earlier group of a
          // several-patch feature. Remove only its owned patches, then keep VAT
          // and every other feature loaded.
          try { Rollback(harmony, type); }
          catch (Exception cleanup) { error($"VAT could not fully remove failed patch group {type.Name}: {cleanup}"); }
          warning($"VAT patch group {type.Name} is unavailable; startup continues. " + ex.GetBaseException().Message);
        }
      }
      return failures;
    }

    private static void Rollback (Harmony harmony, Type type) {
      // Copied to an array because unpatching changes the set being enumerated.
      foreach (var method in Harmony.GetAllPatchedMethods().ToArray()) {
        var info = Harmony.GetPatchInfo(method);
        if (info == null) continue;
        // Only patches owned by this Harmony id and declared in the failed type are removed,
        // leaving other features and other add-ons intact.
        foreach (var patchMethod in info.Transpilers.Concat(info.Prefixes).Concat(info.Postfixes).Concat(info.Finalizers)
          .Where(p => p.owner == harmony.Id && p.PatchMethod.DeclaringType == type).Select(p => p.PatchMethod).Distinct().ToArray())
          harmony.Unpatch(method, patchMethod);
      }
    }
  }
}
