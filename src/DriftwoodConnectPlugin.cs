using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Driftwood.Connect;

[BepInPlugin(Guid, "DriftwoodConnect", Version)]
public class DriftwoodConnectPlugin : BaseUnityPlugin
{
    public const string Guid = "com.quatarex.driftwood.connect";
    public const string Version = "0.1.4";
    internal static ManualLogSource Log;

    internal static bool SessionArmed;

    internal static ConfigEntry<bool>   Enable;
    internal static ConfigEntry<bool>   AutoConnect;
    internal static ConfigEntry<string> ConnectAddress;
    internal static ConfigEntry<int>    ConnectPort;
    internal static ConfigEntry<string> ServerLabel;
    internal static ConfigEntry<string> JoinPassword;
    internal static ConfigEntry<float>  AutoConnectDelaySeconds;
    internal static ConfigEntry<string> ArmedAtUtc;

    // An arm older than this is treated as stale and refused, so a config
    // file which outlived its session can never make a later, unrelated
    // launch jump into a server.
    private const double ArmWindowHours = 2.0;
    // A stamp this far in the future means the clocks disagree badly enough
    // that the age check cannot be trusted either way - refuse rather than
    // guess.
    private const double ArmFutureSkewMinutes = 10.0;

    private void Awake()
    {
        Log = Logger;

        Enable = Config.Bind("Client", "Enable", false,
            "Master switch. Default OFF so a stale install of this mod can never hijack a " +
            "normal singleplayer or Steam-lobby session. The launcher writes true on every Connect.");
        AutoConnect = Config.Bind("Client", "AutoConnect", true,
            "Join ConnectAddress as soon as the main menu is up, instead of waiting for the player " +
            "to do something.");
        ConnectAddress = Config.Bind("Client", "ConnectAddress", "",
            "Host to dial. The game hardcodes \"localhost\" here; this is the value that replaces it.");
        ConnectPort = Config.Bind("Client", "ConnectPort", 0,
            "UDP gameplay port. 0 leaves the transport's own port untouched.");
        ServerLabel = Config.Bind("Client", "ServerLabel", "",
            "Shown in the on-screen connecting banner so the player can see which server they are joining.");
        JoinPassword = Config.Bind("Client", "JoinPassword", "",
            "Reserved. Current Driftwood hosts do not check a join password - they accept any client that " +
            "knows the address - so this value is not presented to anything. It exists so the key has one " +
            "meaning if that changes.");
        AutoConnectDelaySeconds = Config.Bind("Client", "AutoConnectDelaySeconds", 3.0f,
            "Seconds to let the menu scene settle before auto-joining.");
        ArmedAtUtc = Config.Bind("Client", "ArmedAtUtc", "",
            "Round-trip UTC timestamp of the Connect that armed this file. An arm older than a couple of " +
            "hours is refused, so a config that outlived its session can never auto-join. Written by the " +
            "launcher; cleared by this mod once used.");

        // Mutes audio when running headless.
        Silence.InstallIfHeadless();

        var harmony = new Harmony(Guid);
        var patched = ConnectPatch.Apply(harmony);

        // Menu and identity patches only make sense once the join entry point is patched. They are
        // applied before the Enable check, so a typed address works even when the mod is idle.
        if (patched)
        {
            MenuJoin.Apply(harmony);
            IdentityClaim.Apply(harmony);
        }
        else
        {
            Log.LogError("DriftwoodConnect could not patch ConnectionManager.JoinOfflineLobby. " +
                         "Neither the launcher nor a typed address can join this session.");
        }

        if (!Enable.Value)
        {
            Log.LogInfo($"DriftwoodConnect {Version} is idle (Client.Enable=false). Vanilla behaviour is untouched; " +
                        "a server address typed into the Join Game menu's lobby box still joins.");
            return;
        }

        string whyStale;
        // Stale, undated or unparsable arms are cleared too, so the same bad stamp is not
        // re-evaluated on every launch.
        if (!ArmIsFresh(out whyStale))
        {
            Log.LogWarning($"DriftwoodConnect found an armed config that is {whyStale}. Not joining " +
                           "anything: launch through Driftwood to join a server, or type its address into the " +
                           "Join Game menu.");
            Disarm();
            return;
        }

        // Read before Disarm, because Disarm writes AutoConnect to false and the join decision
        // would always come out as no auto-join.
        var wantsAutoConnect = AutoConnect.Value;

        // Disarm before doing anything else with the session, and tell the
        // player if disarming failed.
        if (!Disarm())
        {
            Log.LogError($"DriftwoodConnect could not clear the arm from {Config.ConfigFilePath}. " +
                         $"Joining anyway; the arm expires on its own within {ArmWindowHours} hours.");
        }

        // Keeps the game running while its window is not focused.
        Application.runInBackground = true;

        // The arm has already been consumed at this point even though no join can happen, so an
        // unpatched launch still uses up the launcher's one-shot arm.
        if (!patched)
            return;

        SessionArmed = true;
        Log.LogInfo($"DriftwoodConnect {Version} armed. target={Describe()} autoConnect={wantsAutoConnect}");

        if (wantsAutoConnect)
            StartCoroutine(AutoConnectRoutine());
    }

    // ----- arm freshness ---------------------------------------------------

    /// <summary>
    /// True only if the config still carries a recent launcher stamp. An empty
    /// stamp is refused outright too: anything that wants to arm this plugin
    /// has to say when, and a config without one is by definition old.
    /// </summary>
    private bool ArmIsFresh(out string age)
    {
        // A null value is treated as empty and refused.
        var raw = (ArmedAtUtc.Value ?? "").Trim();
        if (raw.Length == 0)
        {
            age = "not dated (no ArmedAtUtc), so its age cannot be established";
            return false;
        }

        DateTime stamped;
        // RoundtripKind keeps a trailing "Z" as UTC. A stamp with no zone is parsed as
        // Unspecified, and ToUniversalTime below then treats it as local time.
        if (!DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                               System.Globalization.DateTimeStyles.RoundtripKind, out stamped))
        {
            age = "dated with something that is not a timestamp (" + raw + ")";
            return false;
        }

        // Positive means the stamp is in the past. With a 10 minute skew and 2 hour window, a
        // stamp 5 minutes ahead (-5) passes, 15 minutes ahead (-15) is refused, and 3 hours old
        // (3.0) is refused.
        var delta = DateTime.UtcNow - stamped.ToUniversalTime();
        if (delta.TotalMinutes < -ArmFutureSkewMinutes)
        {
            age = "dated " + Math.Round(-delta.TotalMinutes) + " minutes in the FUTURE, so this machine's " +
                  "clock and the stamp disagree";
            return false;
        }
        if (delta.TotalHours > ArmWindowHours)
        {
            age = "from " + Math.Round(delta.TotalHours, 1) + " hours ago, past the " +
                  ArmWindowHours + " hour limit";
            return false;
        }

        // Clamped so a stamp slightly in the future reports 0 seconds rather than a negative age.
        age = "from " + Math.Round(Math.Max(0.0, delta.TotalSeconds)) + " seconds ago";
        return true;
    }

    /// <summary>
    /// Clears the arm and reads the config file back to check that the
    /// disarmed state is really what is sitting on disk. A false return
    /// means the arm could not be confirmed as cleared.
    /// </summary>
    private bool Disarm()
    {
        try
        {
            Enable.Value = false;
            AutoConnect.Value = false;
            ArmedAtUtc.Value = "";

            // Saved before the read-back, so the check below sees what this call wrote rather than
            // an older file.
            Config.Save();

            var path = Config.ConfigFilePath;
            if (!File.Exists(path))
            {
                Log.LogWarning($"The connect config is gone from {path} after clearing the arm. " +
                                "Nothing left to auto-join from, which is the safe outcome.");
                return true;
            }

            // Only the first Enable entry decides the result; later duplicates are never looked
            // at.
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                // Skips blank lines, comments and section headers such as [Client].
                if (line.Length == 0 || line[0] == '#' || line[0] == '[')
                    continue;

                // A limit of 2 keeps any further '=' inside the value.
                var parts = line.Split(new char[] { '=' }, 2);
                if (parts.Length != 2 || !parts[0].Trim().Equals("Enable", StringComparison.OrdinalIgnoreCase))
                    continue;

                var value = parts[1].Trim();
                // Both "true" and "1" count as still armed.
                if (value.Equals("true", StringComparison.OrdinalIgnoreCase)
                    || value == "1")
                    return false;
                return true;
            }

            // No Enable line survived: equivalent to disarmed, because an
            // absent entry falls back to the default of false.
            return true;
        }
        catch (Exception x)
        {
            Log.LogError($"Clearing the arm threw ({x.GetType().Name}: {x.Message}).");
            return false;
        }
    }

    internal static string Describe()
    {
        var host = ConnectAddress.Value;
        if (string.IsNullOrEmpty(host)) return "(none)";
        // A port of 0 or below is left out, e.g. "example.host" rather than "example.host:0". A
        // port of 7777 gives "example.host:7777".
        return ConnectPort.Value > 0 ? host + ":" + ConnectPort.Value : host;
    }

    /// <summary>Human-facing name for the server: the configured label, else the address.</summary>
    internal static string Label()
    {
        var label = ServerLabel.Value;
        return string.IsNullOrEmpty(label) ? Describe() : label;
    }

    private System.Collections.IEnumerator AutoConnectRoutine()
    {
        // Checked before the delay so an empty target never waits or touches the connection
        // manager.
        if (string.IsNullOrEmpty(ConnectAddress.Value))
        {
            Log.LogWarning("AutoConnect is on but ConnectAddress is empty. Staying on the menu.");
            yield break;
        }

        // Let the menu scene settle before joining.
        yield return new WaitForSeconds(Mathf.Max(0f, AutoConnectDelaySeconds.Value));

        // Looked up only after the delay, since the manager may not exist until the menu scene is
        // up.
        var manager = ConnectionManager.Instance;
        if (manager == null)
        {
            Log.LogError("ConnectionManager.Instance is null after the menu settled. Cannot join.");
            JoinStatus.Fail("Could not start the connection.");
            yield break;
        }

        // The banner is set and watched before the join call, so status updates raised during the
        // join have something to show.
        JoinStatus.Set("Connecting to " + Label());
        JoinStatus.Watch();
        manager.JoinOfflineLobby();
    }
}
