namespace ValheimAdminTool.Patches
{
    internal static class EnvManSetTargetWindPatch
    {
        internal static void RestoreAllShipForces() { }
        internal static void RestoreLocalShipSailForce() { }
    }
}
