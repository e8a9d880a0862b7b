namespace ValheimAdminTool.Patches
{
    internal static class PlayerOnDeathPatch
    {
        internal static void ClearSnapshots() { }
    }
}
