using System;
using System.Reflection;
using FishNet;
using FishNet.Managing;
using FishNet.Transporting;
using FishNet.Transporting.Multipass;
using FishNet.Transporting.UTP;
using HarmonyLib;
using UnityEngine;

namespace Driftwood.Connect
{
    // Points the game's own "join offline lobby" flow at an address the player typed, while a
    // join is in flight. That reuses what the game already does for this path: the Multipass
    // client transport, the _clientConnectionExpected flag, the _returnToMenuRequested
    // recovery and the menu's join animation.
    //
    // IsUsingSteam is forced off for the duration because the flag decides which transport
    // slot ConnectionManager prefers.
    internal static class ConnectPatch
    {
        /// <summary>
        /// These are resolved once in Apply. The prefix is only patched in after all three are
        /// found, so it never sees a null here.
        /// </summary>
        private static FieldInfo _fMultipass, _fClientConnectionExpected, _fReturnToMenuRequested;
        internal static bool Applied { get; private set; }

        internal static bool Apply(Harmony harmony)
        {
            MethodInfo original = AccessTools.Method(typeof(ConnectionManager), "JoinOfflineLobby");
            if (original == null)
            {
                DriftwoodConnectPlugin.L.LogError("ConnectionManager.JoinOfflineLobby not found. The game build has moved.");
                return false;
            }
            _fMultipass = AccessTools.Field(typeof(ConnectionManager), "_multipass");
            _fClientConnectionExpected = AccessTools.Field(typeof(ConnectionManager), "_clientConnectionExpected");
            _fReturnToMenuRequested = AccessTools.Field(typeof(ConnectionManager), "_returnToMenuRequested");
            if (_fMultipass == null || _fClientConnectionExpected == null || _fReturnToMenuRequested == null)
            {
                DriftwoodConnectPlugin.L.LogError(
                    "ConnectionManager fields moved: _multipass=" + (_fMultipass != null) +
                    " _clientConnectionExpected=" + (_fClientConnectionExpected != null) +
                    " _returnToMenuRequested=" + (_fReturnToMenuRequested != null));
                return false;
            }

            harmony.Patch(
                original,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(ConnectPatch), nameof(JoinOfflineLobbyPrefix))));
            Applied = true;
            return true;
        }

        // Where this attempt should dial, or no. A pending menu join wins over the configured
        // address.
        private static bool ResolveTarget(out string host, out int port, out string label)
        {
            // A pending menu target is checked before the configured address is even looked at.
            if (MenuJoin.TryTakePending(out host, out port, out label)) return true;

            if (DriftwoodConnectPlugin.SessionArmed)
            {
                host = DriftwoodConnectPlugin.ConnectAddress.Value;
                if (!string.IsNullOrEmpty(host))
                {
                    port = DriftwoodConnectPlugin.ConnectPort.Value;
                    label = DriftwoodConnectPlugin.Label();
                    return true;
                }
                DriftwoodConnectPlugin.L.LogWarning("No ConnectAddress configured; leaving JoinOfflineLobby alone.");
            }

            host = null;
            port = 0;
            label = null;
            return false;
        }

        // Returns false to skip the stock method for a join this plugin is driving;
        // everything else goes straight through.
        private static bool JoinOfflineLobbyPrefix(ConnectionManager __instance)
        {
            if (!ResolveTarget(out string host, out int port, out string label))
            {
                // A join that is going to the game's own lobby does not carry an identity.
                IdentityClaim.Disarm();
                return true;
            }

            try
            {
                var multipass = _fMultipass.GetValue(__instance) as Multipass;
                if (multipass == null)
                {
                    DriftwoodConnectPlugin.L.LogError("Multipass was null on ConnectionManager; falling back to the stock method.");
                    // This returns before IsUsingSteam is touched, so the stock method runs with
                    // the game's state as it was.
                    return true;
                }

                // This is cleared before the transport is selected, as the slot choice reads it.
                // Nothing in this method sets it back.
                ConnectionManager.IsUsingSteam = false;
                multipass.SetClientTransport<UnityTransport>();
                var transport = multipass.ClientTransport;
                if (transport == null)
                {
                    DriftwoodConnectPlugin.L.LogError("Multipass returned no client transport after selecting UnityTransport.");
                    JoinStatus.Fail("Could not select the network transport.");
                    return false;
                }

                // A port of 0 keeps the transport's current port. Arm below reads the port in
                // effect rather than the typed one.
                if (port > 0 && port <= 65535) transport.SetPort((ushort)port);
                transport.SetClientAddress(host);

                // The expected flag is raised before StartConnection, not after it.
                _fClientConnectionExpected.SetValue(__instance, true);
                bool started = transport.StartConnection(server: false);

                DriftwoodConnectPlugin.L.LogInfo("Dialling " + label + " -> StartConnection returned " + started + ".");

                // A blank port still arms a claim, using the transport's own port to derive the
                // status port.
                if (started) IdentityClaim.Arm(host, transport.GetPort());
                else IdentityClaim.Disarm();

                if (!started)
                {
                    // On failure, the game's own return-to-menu recovery takes over.
                    _fReturnToMenuRequested.SetValue(__instance, true);
                    JoinStatus.Fail("Couldn't reach " + label + ".");
                }
                // The join animation runs on both outcomes. The stock method is skipped either
                // way.
                MainMenuManager.CrashAnimation();
                return false;
            }
            catch (Exception e)
            {
                DriftwoodConnectPlugin.L.LogError("Joining " + label + " threw (" + e + ").");
                JoinStatus.Fail("Could not start the connection.");
                // The reflection call itself may be what threw, so its failure is swallowed and
                // the stock method stays skipped.
                try { _fReturnToMenuRequested.SetValue(__instance, true); } catch {}
                return false;
            }
        }
    }
}
