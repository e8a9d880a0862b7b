/*
 * Records, validates, saves and runs keyboard shortcuts for cheat commands and for the menu
 * toggle. AdminHotkeyCapture turns live key input into a KeyboardShortcut. AdminHotkeys.TrySave
 * checks that shortcut against Escape, undefined keys and other bindings before writing it to the
 * config file. Each AdminHotkeyBinding caches its effective shortcut until its config entry
 * changes. AdminHotkeys.Poll first releases suppressed keys that are no longer held, then toggles
 * the menu or runs matching commands, and suppresses held main keys whenever it toggles the menu
 * or input is blocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Object = UnityEngine.Object;
using UnityEngine;

namespace ValheimAdminTool
{
    // Captures the next physically held cheat combination for Hotkeys. Escape is a
    // global cancel key, so binding it is intentionally impossible.
    internal sealed class AdminHotkeyCapture
    {
        /// <summary>
        /// False until a poll sees every non-modifier key released, so the key used to start
        /// recording cannot be captured as the binding.
        /// </summary>
        private bool armed;

        internal bool Recording { get; private set; }
        internal bool Armed { get { return armed; } }

        /// <summary>
        /// Clears armed so each recording session waits again for all main keys to be released.
        /// </summary>
        internal void Begin()
        {
            Recording = true;
            armed = false;
        }

        internal void Cancel()
        {
            Recording = false;
            armed = false;
        }

        // Arming waits until no non-modifier key is held; the next single main key
        // then saves immediately together with the held modifiers.
        internal bool Poll(IAdminKeyInput input, KeyCode[] keys, out KeyboardShortcut result)
        {
            result = KeyboardShortcut.Empty;
            if (!Recording) return false;
            // Escape is checked before the armed test, so it cancels in both phases.
            if (input.Down(KeyCode.Escape)) { Cancel(); return false; }
            if (!armed)
            {
                // Arms only once every non-modifier key in keys is released; the poll that arms
                // never produces a result.
                armed = !keys.Where(k => !AdminHotkeyRules.IsModifier(k)).Any(k => AdminHotkeyRules.Held(k, input));
                return false;
            }
            // Mouse0 and Mouse1 are left out, so left and right clicks never become a main key.
            var mains = keys.Where(k => !AdminHotkeyRules.IsModifier(k) && k != KeyCode.Mouse0 && k != KeyCode.Mouse1 && input.Down(k)).ToArray();
            // No main key, or several pressed in the same poll, gives no result and recording
            // continues; pressing G and H together is ignored.
            if (mains.Length != 1) return false;
            // The modifiers are whichever modifier keys are held at this moment, and the result
            // passes through Normalize, the same step TrySave applies.
            result = AdminHotkeyRules.Normalize(new KeyboardShortcut(mains[0], AdminHotkeyRules.ModifierKeys.Where(k => AdminHotkeyRules.Held(k, input)).ToArray()));
            Cancel();
            return true;
        }
    }

    /// <summary>
    /// Pairs one config entry with the command it triggers; a null command marks the menu-toggle
    /// binding, which supplies the fallback name and group.
    /// </summary>
    internal sealed class AdminHotkeyBinding
    {
        public AdminHotkeyBinding(ConfigEntry<KeyboardShortcut> entry, AdminCheatCommand command = null)
        {
            Entry = entry;
            Command = command;
            // Any change to the entry's value clears the cache, so Shortcut is recomputed on the
            // next read.
            entry.SettingChanged += delegate { cached = false; };
        }

        internal string Name { get { return Command?.Name ?? "Open / close menu"; } }
        internal string Group { get { return Command?.Group ?? "Menu"; } }
        internal AdminCheatCommand Command { get; private set; }
        internal ConfigEntry<KeyboardShortcut> Entry { get; private set; }
        internal bool IsMenu { get { return Command == null; } }
        internal KeyboardShortcut Shortcut
        {
            get
            {
                if (cached) return effectiveShortcut;
                var shortcut = AdminHotkeyRules.Normalize(Entry.Value);
                // Stored values that bypassed TrySave, such as Escape or an unknown key code in a
                // hand-edited file, are treated as unbound rather than rejected.
                if (shortcut.MainKey == KeyCode.Escape || !Enum.IsDefined(typeof(KeyCode), shortcut.MainKey)) shortcut = KeyboardShortcut.Empty;
                // The menu falls back to F7 when its stored shortcut is empty or was discarded
                // above, so it can always be reopened; cheat bindings stay unbound instead.
                effectiveShortcut = IsMenu && shortcut.MainKey == KeyCode.None ? new KeyboardShortcut(KeyCode.F7) : shortcut;
                cached = true;
                return effectiveShortcut;
            }
        }
        private bool cached;
        private KeyboardShortcut effectiveShortcut;
    }

    internal sealed class AdminHotkeys
    {
        private readonly ConfigFile config;
        private readonly ManualLogSource log;
        private readonly Action toggleMenu;
        /// <summary>
        /// Main keys that must be released before a binding using them can fire again; filled by
        /// SuppressHeld and drained at the start of each Poll.
        /// </summary>
        private readonly HashSet<KeyCode> suppressed = new HashSet<KeyCode>();

        internal List<AdminHotkeyBinding> Bindings { get; } = new List<AdminHotkeyBinding>();

        /// <summary>
        /// The menu binding is always first in Bindings. Auto-save is off while one entry per
        /// command is bound, so the file is written once. A failed save only logs a warning and the
        /// bindings still work in memory, and SaveOnConfigSet is restored in every case.
        /// </summary>
        internal AdminHotkeys(ConfigFile config, ConfigEntry<KeyboardShortcut> menuShortcut, IEnumerable<AdminCheatCommand> commands, Action toggleMenu, ManualLogSource log)
        {
            this.config = config;
            this.toggleMenu = toggleMenu;
            this.log = log;
            Bindings.Add(new AdminHotkeyBinding(menuShortcut));
            bool previousSave = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                foreach (var command in commands)
                {
                    // The command Id is the config key, so an entry already in the file keeps its
                    // saved shortcut, and a changed Id starts unbound.
                    Bindings.Add(new AdminHotkeyBinding(config.Bind("Hotkeys", command.Id, KeyboardShortcut.Empty,
                        command.Group + ": " + command.Name + ". Main key followed by optional modifiers; None disables it. Left/right Ctrl, Shift, Alt and Meta are interchangeable. Cheat hotkeys only run during gameplay with menus closed."), command));
                }
                config.Save();
            }
            catch (Exception error) { log.LogWarning("Could not save hotkey defaults: " + error.Message); }
            finally { config.SaveOnConfigSet = previousSave; }
        }

        /// <summary>
        /// Searches by display name and skips the menu binding; if two commands share a name, the
        /// first in registration order wins.
        /// </summary>
        internal AdminCheatCommand FindCommand(string label) { return Bindings.Select(b => b.Command).FirstOrDefault(c => c != null && c.Name == label); }

        internal string Conflict(AdminHotkeyBinding binding, KeyboardShortcut shortcut)
        {
            // An unbound shortcut never conflicts, so any number of bindings can be cleared to
            // None.
            if (shortcut.MainKey == KeyCode.None) return string.Empty;
            // Compares against each other binding's effective Shortcut, so the menu's F7 fallback
            // counts as taken even when its entry is empty.
            var existing = Bindings.FirstOrDefault(b => !ReferenceEquals(b, binding) && AdminHotkeyRules.Equivalent(b.Shortcut, shortcut));
            return existing == null ? string.Empty : "Already assigned to " + existing.Name + ". Clear or change that binding first.";
        }

        // Persists only validated bindings. Escape is reserved for cancelling either
        // the menu or a key-capture operation and therefore can never be assigned.
        internal bool TrySave(AdminHotkeyBinding binding, KeyboardShortcut shortcut, out string message)
        {
            // A reference check: only a binding created by this instance can be saved.
            if (!Bindings.Contains(binding)) { message = "Unknown hotkey."; return false; }
            shortcut = AdminHotkeyRules.Normalize(shortcut);
            if (binding.IsMenu && shortcut.MainKey == KeyCode.None) { message = "The menu needs a shortcut so you can reopen these settings."; return false; }
            if (shortcut.MainKey == KeyCode.Escape || shortcut.Modifiers.Contains(KeyCode.Escape)) { message = "Escape is reserved for cancelling. Choose another key."; return false; }
            if (!Enum.IsDefined(typeof(KeyCode), shortcut.MainKey) || shortcut.Modifiers.Any(k => !Enum.IsDefined(typeof(KeyCode), k))) { message = "This key is not supported."; return false; }
            message = Conflict(binding, shortcut);
            if (message.Length != 0) return false;
            // Keeps the old value so a failed write can be rolled back; assigning it back also
            // raises SettingChanged and clears the cache again.
            KeyboardShortcut previous = binding.Entry.Value;
            bool previousSave = config.SaveOnConfigSet;
            // With auto-save off, the explicit Save below is the only write, and its exception is
            // caught here.
            config.SaveOnConfigSet = false;
            try
            {
                binding.Entry.Value = shortcut;
                config.Save();
                message = binding.Name + ": " + AdminHotkeyRules.Format(shortcut) + ". Saved.";
                return true;
            }
            catch (Exception error)
            {
                binding.Entry.Value = previous;
                log.LogError("Could not save hotkey: " + error);
                message = "Could not save. Your previous binding is still active. See About > Open log messages.";
                return false;
            }
            finally { config.SaveOnConfigSet = previousSave; }
        }

        /// <summary>
        /// Marks each bound main key that is held right now. If F7 is still down after the menu
        /// opens, F7 is ignored until released.
        /// </summary>
        internal void SuppressHeld(IAdminKeyInput input)
        {
            foreach (var binding in Bindings)
            {
                KeyCode key = binding.Shortcut.MainKey;
                if (key != KeyCode.None && AdminHotkeyRules.Held(key, input)) suppressed.Add(key);
            }
        }

        internal void Poll(IAdminKeyInput input, bool allowMenu, bool allowCheats)
        {
            // Runs first, so keys released since the last poll become usable again even when this
            // poll returns early.
            suppressed.RemoveWhere(key => !AdminHotkeyRules.Held(key, input));
            // Without permission, or with both kinds of action blocked, nothing fires, and the
            // keys held now are suppressed so they don't trigger the moment access returns.
            if (!AdminNetworkAccess.Allowed || (!allowMenu && !allowCheats)) { SuppressHeld(input); return; }
            var due = Bindings.Where(b => !suppressed.Contains(b.Shortcut.MainKey) && AdminHotkeyRules.Matches(b.Shortcut, input)).ToList();
            // The menu takes priority: when its shortcut matches, no cheat runs in the same poll
            // even if allowCheats is true.
            if (allowMenu && due.Any(b => b.IsMenu)) { toggleMenu(); SuppressHeld(input); return; }
            if (!allowCheats) { SuppressHeld(input); return; }
            // Refuse shared main keys instead of resolving accidental rebinding conflicts.
            foreach (var group in due.Where(b => !b.IsMenu).GroupBy(b => b.Shortcut.MainKey))
            {
                // When two or more due commands share a main key, none of them runs and the player
                // is told which ones collide.
                if (group.Count() != 1)
                    AdminNetworkAccess.ShowMessage("Hotkey conflict: " + string.Join(", ", group.Select(b => b.Name).ToArray()) + ". Change it in Hotkeys.");
                else
                {
                    // Each command runs in its own try, so a throwing command is logged and
                    // reported while the remaining groups still run.
                    try { group.Single().Command.Execute(); }
                    catch (Exception error) { log.LogError("Hotkey action failed: " + error); AdminNetworkAccess.ShowMessage("Hotkey action failed. Open log messages for details."); }
                }
            }
        }
    }
}
