/*
 * Wraps a crafting station template with its display name and a level cap clamped to 1–100.
 * ClampLevel limits requests to 1..MaximumLevel, so with cap 4 a request for 7 gives 4 and 0 gives
 * 1.
 */
namespace ValheimAdminTool;

using System;

/// <summary>Workbench metadata used by the menu and local virtual clone.</summary>
internal sealed class AdminWorkbenchInfo
{
    internal AdminWorkbenchInfo(CraftingStation template, int maximumLevel)
    {
        Template = template;
        Name = AdminCatalog.DisplayName(template.m_name, template.name);
        MaximumLevel = Math.Max(1, Math.Min(100, maximumLevel));
    }

    internal CraftingStation Template { get; }
    internal string Name { get; }
    internal int MaximumLevel { get; }
    internal int ClampLevel(int level) => Math.Max(1, Math.Min(MaximumLevel, level));
}
