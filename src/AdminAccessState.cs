/*
 * Decides which admin features a connected client may use, from whether it hosts and from
 * timestamped replies by server-side tools and guard components. Begin opens a session with a
 * nonce, Receive records matching replies, and the computed properties read the caller-fed Now
 * clock.
 */
namespace ValheimAdminTool;

internal sealed class AdminAccessState
{
    private string nonce = string.Empty;
    private float started;
    private float toolsSeen;
    private float guardSeen;
    private bool toolsAdmin;
    private bool guardAdmin;

    internal float Now { get; set; }
    internal bool Connected { get; private set; }
    internal bool Host { get; private set; }
    internal bool ToolsPresent { get; private set; }
    internal bool GuardPresent { get; private set; }
    /// <summary>
    /// For non-hosts without a guard reply, the first 5 seconds after Begin count as discovery:
    /// started 100, Now 103 still blocks Allowed.
    /// </summary>
    internal bool Discovering => Connected && !Host && !GuardPresent && Now - started < 5f;
    /// <summary>
    /// A present guard grants access only while its last admin reply is at most 10 seconds old;
    /// without a guard, access opens once discovery ends.
    /// </summary>
    internal bool Allowed => Connected && (Host || (!Discovering && (!GuardPresent || (guardAdmin && Now - guardSeen <= 10f))));
    internal bool ServerTools => Allowed && (Host || (ToolsPresent && toolsAdmin && Now - toolsSeen <= 10f));
    internal bool LocalResets => Allowed && !Host && !ToolsPresent;
    internal bool ResourceResets => ServerTools || LocalResets;

    internal void Begin(string sessionNonce, bool host, float now)
    {
        Reset();
        nonce = sessionNonce;
        Connected = true;
        Host = host;
        started = Now = now;
    }

    internal bool Receive(bool guard, int version, string sessionNonce, bool admin, float now)
    {
        // Replies carrying another session's nonce, or arriving while disconnected or hosting, are
        // rejected.
        if (!Connected || Host || nonce != sessionNonce) return false;
        Now = now;
        if (guard)
        {
            GuardPresent = true;
            guardAdmin = version == 1 && admin;
            guardSeen = now;
        }
        else
        {
            ToolsPresent = true;
            toolsAdmin = version == 1 && admin;
            toolsSeen = now;
        }
        return true;
    }

    internal void Reset()
    {
        Connected = Host = ToolsPresent = GuardPresent = toolsAdmin = guardAdmin = false;
        nonce = string.Empty;
        started = toolsSeen = guardSeen = Now = 0;
    }
}
