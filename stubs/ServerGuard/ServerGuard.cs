// Stand-in for the separate server guard plug-in: registers under its GUID and answers guard hellos with the server's
// admin list, through the admin tool's own policy endpoint in guard mode.
using BepInEx;
using ValheimAdminTool.Protocol;

namespace ServerGuard
{
    [BepInPlugin("com.dorbetro.antivalheimadmintool", "Server Guard (stand-in)", "1.0.0")]
    public class GuardPlugin : BaseUnityPlugin
    {
        private readonly ServerPolicyEndpoint endpoint = new ServerPolicyEndpoint(true);

        private void Update() => endpoint.Update();

        private void OnDestroy() => endpoint.Dispose();
    }
}
