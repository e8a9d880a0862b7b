/*
 * A menu command that is either a toggle built from a read and a write delegate, or a one-shot
 * action. Which constructor was used decides IsToggle, because only the toggle constructor sets
 * the read delegate. Executing, applying a saved state and reporting Enabled all do nothing, or
 * report off, when AdminNetworkAccess.Allowed is false.
 */
using System;

namespace ValheimAdminTool;

internal sealed class AdminCheatCommand
{
    private readonly Func<bool> read;
    private readonly Action<bool> write;
    private readonly Action action;

    internal string Id { get; }
    internal string Name { get; }
    internal string Group { get; }
    internal bool IsToggle => read != null;
    internal bool Enabled => AdminNetworkAccess.Allowed ? read?.Invoke() == true : false;

    internal AdminCheatCommand(string id, string name, string group, Func<bool> read, Action<bool> write)
    {
        Id = id; Name = name; Group = group; this.read = read; this.write = write;
    }

    internal AdminCheatCommand(string id, string name, string group, Action action)
    {
        Id = id; Name = name; Group = group; this.action = action;
    }

    internal void Execute()
    {
        if (!AdminNetworkAccess.Allowed) return;
        if (IsToggle)
        {
            // Enabled is read again after the write, so the message reports the state the read
            // delegate now returns.
            write(!Enabled);
            AdminNetworkAccess.ShowMessage(Name + ": " + (Enabled ? "On" : "Off"));
        }
        else
        {
            action();
        }
    }

    internal bool ApplySavedState(bool enabled)
    {
        // A false result tells the caller that nothing was applied, either because this is an
        // action command or because access is not allowed.
        if (!IsToggle || !AdminNetworkAccess.Allowed) return false;
        write(enabled);
        return true;
    }
}
