/*
 * Starts the plugin through the chainloader and checks that it logs its load message with no
 * "unavailable" notice. It then checks that every type in the plugin assembly marked with
 * `[HarmonyPatch]` owns at least one installed patch.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace ValheimAdminTool.Tests;

public class StartTests
{
    [Fact]
    public void ChainloaderStartsThePluginAndEveryPatchGroupInstalls()
    {
        using var game = new TestGame();
        Assert.NotNull(game.Plugin);
        Assert.Contains(game.Log, line => line.Contains("Valheim Admin Tool 0.5.8 loaded."));
        Assert.DoesNotContain(game.Log, line => line.Contains("unavailable"));
        // Collects the declaring types of all prefixes, postfixes, transpilers and finalizers
        // owned by the plugin's Harmony id.
        var owned = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
            .Where(patch => patch.owner == "com.dorbetro.valheimadmintool")
            .Select(patch => patch.PatchMethod.DeclaringType).ToHashSet();
        // Only attributes placed directly on a type count (`inherit` is false). Each such group
        // must appear among the owners.
        var groups = typeof(Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false));
        Assert.All(groups, group => Assert.Contains(group, owned));
    }
}
