/*
 * A Harmony prefix takes over ConnectionManager.JoinOfflineLobby and dials a chosen address over
 * UnityTransport. Apply must succeed first, because it finds the private fields the prefix writes
 * through reflection. The prefix takes its target from a pending menu join first, or else from the
 * configured address while a session is armed. It then switches Multipass to UnityTransport,
 * resolves the host, and starts the connection. Finally it arms IdentityClaim with the dialled
 * address and the transport's port, or disarms it on every path that does not start.
 */
using System;
using System.Net;
using System.Reflection;
using FishNet.Transporting.Multipass;
using FishNet.Transporting.UTP;
using HarmonyLib;

namespace Driftwood.Connect
{
    // Takes over the game's offline-lobby join when a target is pending or a session is
    // armed, and dials that address over UnityTransport instead of Steam.
    internal static class ConnectPatch
    {
        /// <summary>
        /// Becomes true only once the prefix is installed; a failed lookup leaves it false.
        /// </summary>
        internal static bool Applied { get; private set; }

        private static FieldInfo _fMultipass;
        private static FieldInfo _fClientConnectionExpected;
        private static FieldInfo _fReturnToMenuRequested;

        // Returns false if the game's method or fields moved; nothing is patched then.
        internal static bool Apply(Harmony harmony)
        {
            var target = AccessTools.Method(typeof(ConnectionManager), "JoinOfflineLobby");
            if (target == null)
            {
                DriftwoodConnectPlugin.Log.LogError("ConnectionManager.JoinOfflineLobby not found. The game build has moved.");
                return false;
            }
            _fMultipass = AccessTools.Field(typeof(ConnectionManager), "_multipass");
            _fClientConnectionExpected = AccessTools.Field(typeof(ConnectionManager), "_clientConnectionExpected");
            _fReturnToMenuRequested = AccessTools.Field(typeof(ConnectionManager), "_returnToMenuRequested");
            // All three fields are checked before patching, so the prefix never calls GetValue or
            // SetValue on a null FieldInfo.
            if (_fMultipass == null || _fClientConnectionExpected == null || _fReturnToMenuRequested == null)
            {
                DriftwoodConnectPlugin.Log.LogError("ConnectionManager fields moved: _multipass=" + (_fMultipass != null)
                    + " _clientConnectionExpected=" + (_fClientConnectionExpected != null)
                    + " _returnToMenuRequested=" + (_fReturnToMenuRequested != null));
                return false;
            }
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(ConnectPatch).GetMethod(nameof(JoinOfflineLobbyPrefix), BindingFlags.NonPublic | BindingFlags.Static)));
            Applied = true;
            return true;
        }

        private static bool ResolveTarget(out string host, out int port, out string label)
        {
            // A pending menu target wins outright.
            if (MenuJoin.TryTakePending(out host, out port, out label)) return true;
            // Otherwise only while a session is armed: an unarmed join reaches the game
            // exactly as if this patch were absent.
            if (DriftwoodConnectPlugin.SessionArmed)
            {
                host = DriftwoodConnectPlugin.ConnectAddress.Value;
                if (!string.IsNullOrEmpty(host))
                {
                    port = DriftwoodConnectPlugin.ConnectPort.Value;
                    label = DriftwoodConnectPlugin.Label();
                    return true;
                }
                DriftwoodConnectPlugin.Log.LogWarning(
                    "No ConnectAddress configured; leaving JoinOfflineLobby alone.");
            }
            // Out parameters are cleared here because TryTakePending may already have written to
            // them.
            host = null; port = 0; label = null;
            return false;
        }

        private static bool JoinOfflineLobbyPrefix(ConnectionManager __instance)
        {
            string host;
            int port;
            string label;
            if (!ResolveTarget(out host, out port, out label))
            {
                // Clears any arm left over from an earlier join, so the stock join cannot carry a
                // claim.
                IdentityClaim.Disarm();
                return true; // the stock join
            }

            try
            {
                var multipass = _fMultipass.GetValue(__instance) as Multipass;
                if (multipass == null)
                {
                    DriftwoodConnectPlugin.Log.LogError("Multipass was null on ConnectionManager; falling back to the stock method.");
                    return true;
                }
                // IdentityClaim's prefix returns early while this flag is true, so it must be
                // false for a claim to go out on this join.
                ConnectionManager.IsUsingSteam = false;
                multipass.SetClientTransport<UnityTransport>();
                var transport = multipass.ClientTransport;
                if (transport == null)
                {
                    DriftwoodConnectPlugin.Log.LogError("Multipass returned no client transport after selecting UnityTransport.");
                    JoinStatus.Fail("Couldn't start the connection. Restart the game and try again.");
                    return false;
                }
                // The port is set only within 1 to 65535. A port of 0, as AddressParser gives when
                // none was typed, leaves the transport's current port in place.
                if (port > 0 && port <= 65535) transport.SetPort((ushort)port);
                var toDial = ResolveForDial(host);
                if (toDial == null)
                {
                    IdentityClaim.Disarm();
                    // When a name does not resolve, the prefix asks to return to the menu, reports
                    // the failure, and returns false so the stock join does not run as well.
                    _fReturnToMenuRequested.SetValue(__instance, true);
                    JoinStatus.Fail("Couldn't reach " + label + ".");
                    MainMenuManager.CrashAnimation();
                    return false;
                }
                // The resolved literal replaces the typed host, so the claim goes to the exact
                // address dialled, while label keeps the typed text for messages.
                host = toDial;
                transport.SetClientAddress(host);
                // Set before StartConnection.
                _fClientConnectionExpected.SetValue(__instance, true);
                bool started = transport.StartConnection(false);
                DriftwoodConnectPlugin.Log.LogInfo("Dialling " + label + " -> StartConnection returned " + started + ".");
                JoinStatus.Dialled = label;
                // The identity claim goes to the dialled host, keyed on the transport's port.
                if (started) IdentityClaim.Arm(host, transport.GetPort());
                else IdentityClaim.Disarm();
                if (!started)
                {
                    _fReturnToMenuRequested.SetValue(__instance, true);
                    JoinStatus.Fail("Couldn't reach " + label + ".");
                }
                MainMenuManager.CrashAnimation();
                // Every handled path returns false, so the game's own JoinOfflineLobby is skipped.
                return false;
            }
            catch (Exception ex)
            {
                DriftwoodConnectPlugin.Log.LogError("Joining " + label + " threw (" + ex + ").");
                JoinStatus.Fail("Couldn't start the connection.");
                // Wrapped in its own try so a failure while setting the flag cannot escape the
                // prefix.
                try { _fReturnToMenuRequested.SetValue(__instance, true); } catch { }
                return false;
            }
        }

        // A literal IP is dialled as it is; anything else is looked up, preferring IPv4.
        // A name that goes nowhere is logged and reported as null.
        private static string ResolveForDial(string host)
        {
            if (IPAddress.TryParse(host, out _)) return host;
            try
            {
                var addresses = Dns.GetHostAddresses(host);
                foreach (var a in addresses)
                    if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) return a.ToString();
                // When there is no IPv4 result, the first address of any family is used; an empty
                // result gives null.
                return addresses.Length > 0 ? addresses[0].ToString() : null;
            }
            catch (Exception ex)
            {
                DriftwoodConnectPlugin.Log.LogWarning("Could not look up " + host + " (" + ex.GetType().Name + ": " + ex.Message + ").");
                return null;
            }
        }
    }
}
