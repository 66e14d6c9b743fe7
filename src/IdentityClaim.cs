using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using FishNet;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace Driftwood.Connect
{
    // Sends the identity claim to the server's status port before the player's character
    // spawns, so a Steam player's saved character follows them.
    //
    // The patch point is the client's InitializeLocal (prefixed): the prefix sets the local
    // client, stages SendSpawnPlayer, and runs it only after the claim round trip, which is
    // waited on from a worker thread.
    //
    // If the spawn path's shape changed, the claim is skipped outright and the join
    // proceeds as it would without this patch. The claim is bounded and fails open: a
    // missing ticket is logged and omitted, and the claim is abandoned after the budget.
    internal static class IdentityClaim
    {
        /// <summary>
        /// Filled in Apply. The prefix is patched only once all three are found, so it never sees
        /// them null.
        /// </summary>
        private static MethodInfo _sendSpawnPlayer;
        private static MethodInfo _setLocalClient;

        // Per-join, set by ConnectPatch from the transport actually dialled.
        private static string _host;
        /// <summary>
        /// Unarmed means host null and port 0.
        /// </summary>
        private static int _gamePort;

        // The longest the spawn waits on the claim.
        private const float ClaimBudgetSeconds = 6f;
        /// <summary>
        /// Bounds the connect wait and each write and read. The budget counts from before the
        /// ticket wait: a 2 s ticket wait, a first connect timing out at 2.5 s and the 0.5 s pause
        /// leave 1 s for the second attempt.
        /// </summary>
        private const int AttemptTimeoutMs = 2500;

        // How long the spawn may wait for Steam's ticket before going without one.
        private const float TicketWaitSeconds = 2f;

        internal static bool Applied { get; private set; }

        internal static bool Apply(Harmony harmony)
        {
            var initLocal = AccessTools.Method(typeof(Client), "InitializeLocal");
            _sendSpawnPlayer = AccessTools.Method(typeof(Client), "SendSpawnPlayer");
            _setLocalClient = AccessTools.PropertySetter(typeof(Client), "LocalClient");
            // The prefix casts SendSpawnPlayer's result to IEnumerator and runs it as a coroutine.
            if (initLocal == null || _sendSpawnPlayer == null ||
                _setLocalClient == null ||
                !typeof(IEnumerator).IsAssignableFrom(_sendSpawnPlayer.ReturnType))
            {
                DriftwoodConnectPlugin.Log.LogWarning(
                    "IdentityClaim: the game's spawn path moved (initializeLocal=" + (initLocal != null)
                    + " sendSpawnPlayer=" + (_sendSpawnPlayer != null)
                    + " localClientSetter=" + (_setLocalClient != null)
                    + "). Joins still work; the server will key characters on the join slot.");
                // Nothing is patched, and InitializeLocal runs as the game has it.
                return false;
            }
            harmony.Patch(initLocal, prefix: new HarmonyMethod(typeof(IdentityClaim).GetMethod(
                nameof(InitializeLocalPrefix), BindingFlags.NonPublic | BindingFlags.Static)));
            Applied = true;
            return true;
        }

        // Armed by ConnectPatch once the transport actually started; one join, one spawn.
        internal static void Arm(string host, int gamePort) { _host = host; _gamePort = gamePort; }
        internal static void Disarm() { _host = null; _gamePort = 0; }

        private static bool InitializeLocalPrefix(Client __instance)
        {
            string host = _host;
            int gamePort = _gamePort;
            // Read, then clear: one arming serves one InitializeLocal, and any later call finds it
            // unarmed.
            Disarm();

            // Unarmed (Steam join, the local host, anything else): the stock path.
            if (string.IsNullOrEmpty(host)) return true;
            // Steam joins are left alone.
            if (ConnectionManager.IsUsingSteam) return true;
            // A locally hosted session owns its own characters: never report.
            try
            {
                var nm = InstanceFinder.NetworkManager;
                // A failed check counts as not hosting, and the claim goes ahead.
                if (nm != null && nm.IsServerStarted) return true;
            }
            catch { }

            int statusPort = ClaimRules.StatusPortFor(gamePort);
            // A game port of 0 or 65535 has no status port.
            if (statusPort == 0) return true;

            // If Steam does not answer for a claimable account, the join proceeds unclaimed.
            ulong steamId;
            string name;
            if (!TryReadSteam(out steamId, out name)) return true;

            int clientId;
            try { clientId = __instance.Owner.ClientId; }
            catch { return true; } // no connection object: leave the original code to its own checks
            // A negative client id leaves the original to run.
            if (clientId < 0) return true;

            // What the original method would have done before any suspension: set the local
            // client and create the spawn coroutine.
            IEnumerator sendSpawn;
            try
            {
                // LocalClient's setter is static, invoked with no target. It runs before the
                // coroutine is created, in the original's order.
                _setLocalClient.Invoke(null, new object[] { __instance });
                sendSpawn = (IEnumerator)_sendSpawnPlayer.Invoke(__instance, null);
                // A null coroutine leaves the original to run, with LocalClient already set.
                if (sendSpawn == null) return true;
            }
            catch (Exception ex)
            {
                DriftwoodConnectPlugin.Log.LogWarning("IdentityClaim: could not stage the spawn (" + ex.Message + "); joining without a claim.");
                return true;
            }

            // Returning false skips InitializeLocal, and the staged coroutine takes its place. The
            // coroutine lives on this Client.
            __instance.StartCoroutine(ClaimThenSpawn(host, statusPort, clientId, steamId, name, sendSpawn));
            return false;
        }

        private static bool TryReadSteam(out ulong steamId, out string name)
        {
            steamId = 0;
            name = null;
            try { steamId = SteamUser.GetSteamID().m_SteamID; }
            catch (Exception ex)
            {
                DriftwoodConnectPlugin.Log.LogWarning("IdentityClaim: Steam did not say who is signed in (" + ex.Message + "). Joining anyway; the server will key this character on the join slot.");
                return false;
            }
            if (!ClaimRules.IsClaimableSteamId(steamId))
            {
                DriftwoodConnectPlugin.Log.LogWarning("IdentityClaim: Steam reported an id that is not a player account; not sending it.");
                return false;
            }
            // A failed name read leaves null, and the body then carries no name.
            try { name = SteamFriends.GetPersonaName(); } catch { }
            return true;
        }

        // Waits for the claim from a worker (at most ClaimBudgetSeconds), then runs the
        // game's own spawn for this client whether or not the claim arrived.
        private static IEnumerator ClaimThenSpawn(string host, int statusPort, int clientId,
                                                  ulong steamId, string name, IEnumerator spawn)
        {
            // One clock covers the ticket wait and both attempts.
            float started = Time.realtimeSinceStartup;

            // Steam's web-API ticket rides along, waited on for at most TicketWaitSeconds.
            var ticket = new WebApiTicket();
            ticket.Begin();
            while (!ticket.Done && Time.realtimeSinceStartup - started < TicketWaitSeconds)
                yield return null;
            // A ticket that is not done by the deadline is dropped, even if it arrives later.
            string ticketHex = ticket.Done ? ticket.Hex : null;
            if (ticketHex == null)
                DriftwoodConnectPlugin.Log.LogInfo("IdentityClaim: no Steam ticket for this claim (" +
                    (ticket.Failure ?? "Steam did not answer in time") +
                    "); the server checks it the older way.");

            string request = ClaimRules.BuildRequest(host, statusPort,
                                                     ClaimRules.BuildBody(clientId, steamId, name, ticketHex));

            string failure = null;
            bool sent = false;
            ClaimAnswer answer = ClaimAnswer.Unknown;
            // At most two attempts, and none after the budget has gone.
            for (int attempt = 1; attempt <= 2 && !sent && Time.realtimeSinceStartup - started < ClaimBudgetSeconds; attempt++)
            {
                var job = new ClaimJob(host, statusPort, request);
                // Runs on a pool thread. Run sets the volatile Done last, so Ok, Answer and
                // Failure are written before the main thread sees Done.
                ThreadPool.QueueUserWorkItem(_ => job.Run());
                // A job still running at the budget is left to finish alone, and its result is
                // never read.
                while (!job.Done && Time.realtimeSinceStartup - started < ClaimBudgetSeconds)
                    yield return null;
                if (job.Done && job.Ok) { sent = true; answer = job.Answer; break; }
                failure = job.Done ? job.Failure : "no answer within " + ClaimBudgetSeconds + " s";
                // No second attempt is made once the budget is spent. A second attempt only
                // follows a first that failed early.
                if (Time.realtimeSinceStartup - started >= ClaimBudgetSeconds) break;
                yield return new WaitForSecondsRealtime(0.5f);
            }

            float elapsedMs = (Time.realtimeSinceStartup - started) * 1000f;
            if (sent)
            {
                string verdict = answer == ClaimAnswer.Accepted ? "; the saved character follows the player."
                    : answer == ClaimAnswer.Refused ? "; the server refused it, so this join stays on a temporary character (its chat line says why)."
                    : "; the server did not say whether it took the claim.";
                DriftwoodConnectPlugin.Log.LogInfo("IdentityClaim: told " + host + ":" + statusPort
                    + " this player's Steam ID for connection " + clientId + " in " + Math.Round(elapsedMs) + " ms" + verdict);
            }
            else
                DriftwoodConnectPlugin.Log.LogWarning("IdentityClaim: could not reach " + host + ":" + statusPort
                    + " (" + failure + "). Joining anyway; on this join the server keys the character on the join slot.");

            // Cancels the ticket and drops the callback whether or not the ticket arrived. Any
            // ticket is already in the request.
            ticket.Finish();

            // Unity runs the game's spawn coroutine to its end before this one finishes.
            yield return spawn;
        }

        // The player's web-API ticket for identity ClaimRules.TicketIdentity. Hex stays null
        // whenever Steam could not give one, and the claim omits the field then.
        private sealed class WebApiTicket
        {
            internal volatile bool Done;
            internal string Hex;
            internal string Failure;
            private Callback<GetTicketForWebApiResponse_t> _callback;
            private HAuthTicket _handle = HAuthTicket.Invalid;

            internal void Begin()
            {
                try
                {
                    _callback = Callback<GetTicketForWebApiResponse_t>.Create(OnTicket);
                    _handle = SteamUser.GetAuthTicketForWebApi(ClaimRules.TicketIdentity);
                    if (_handle == HAuthTicket.Invalid)
                    {
                        Failure = "Steam would not issue one";
                        Done = true;
                    }
                }
                catch (Exception ex)
                {
                    Failure = ex.GetType().Name;
                    Done = true;
                }
            }

            private void OnTicket(GetTicketForWebApiResponse_t r)
            {
                // The callback sees every web-API ticket answer in the process, and only this
                // handle's answer counts.
                if (r.m_hAuthTicket != _handle) return; // not ours
                if (r.m_eResult == EResult.k_EResultOK)
                {
                    // m_cubTicket bytes become twice as many hex digits, so 100 bytes give 200.
                    Hex = ClaimRules.ToHex(r.m_rgubTicket, r.m_cubTicket);
                    if (!ClaimRules.IsSendableTicket(Hex))
                    {
                        Failure = "Steam's ticket was " + r.m_cubTicket + " bytes, outside what the server takes";
                        Hex = null;
                    }
                }
                else Failure = "Steam answered " + r.m_eResult;
                // Done is set last so that Hex and Failure are in place when the coroutine reads
                // them.
                Done = true;
            }

            internal void Finish()
            {
                try { _callback?.Unregister(); } catch { }
                _callback = null;
                try { if (_handle != HAuthTicket.Invalid) SteamUser.CancelAuthTicket(_handle); } catch { }
                _handle = HAuthTicket.Invalid;
            }
        }

        // A socket attempt with its waits bounded, run off the main thread.
        private sealed class ClaimJob
        {
            private readonly string _host;
            private readonly int _port;
            private readonly string _request;
            internal volatile bool Done;
            internal bool Ok;
            internal string Failure;
            internal ClaimAnswer Answer;

            internal ClaimJob(string host, int port, string request)
            {
                _host = host; _port = port; _request = request;
            }

            internal void Run()
            {
                try
                {
                    var address = Resolve(_host);
                    if (address == null) { Failure = "could not resolve " + _host; return; }
                    // The socket family follows the address, so an IPv6 address gets an IPv6
                    // socket.
                    using (var client = new TcpClient(address.AddressFamily))
                    {
                        // Connect with a deadline: TcpClient.Connect has none.
                        var attempt = client.BeginConnect(address, _port, null, null);
                        if (!attempt.AsyncWaitHandle.WaitOne(AttemptTimeoutMs)) { Failure = "the status port did not answer"; return; }
                        client.EndConnect(attempt);
                        // A ReadByte past this timeout throws, and the outer catch records that as
                        // the failure.
                        client.SendTimeout = AttemptTimeoutMs;
                        client.ReceiveTimeout = AttemptTimeoutMs;
                        var stream = client.GetStream();
                        var request = Encoding.UTF8.GetBytes(_request);
                        stream.Write(request, 0, request.Length);
                        stream.Flush();
                        var statusLine = ReadLine(stream, 256);
                        // Ok comes only from the status line, so the later body read cannot clear
                        // it.
                        Ok = ClaimRules.IsOkStatusLine(statusLine);
                        if (!Ok) { Failure = "the server answered \"" + statusLine + "\""; return; }
                        // A failed read of the rest only costs the verdict, not the claim.
                        try { Answer = ClaimRules.ReadAnswer(ReadRest(stream, 2048)); } catch { }
                    }
                }
                catch (Exception ex) { Failure = ex.GetType().Name + ": " + ex.Message; }
                finally { Done = true; }
            }

            // A literal IP as it is; otherwise a lookup, preferring IPv4.
            private static IPAddress Resolve(string host)
            {
                // ConnectPatch arms with an address it has already resolved, so the literal branch
                // is the usual one.
                if (IPAddress.TryParse(host, out var literal)) return literal;
                var addresses = Dns.GetHostAddresses(host);
                foreach (var a in addresses)
                    if (a.AddressFamily == AddressFamily.InterNetwork) return a;
                return addresses.Length > 0 ? addresses[0] : null;
            }

            // Everything the server wrote after the status line, up to max bytes.
            private static string ReadRest(NetworkStream stream, int max)
            {
                var sb = new StringBuilder();
                int b;
                while (sb.Length < max && (b = stream.ReadByte()) >= 0) sb.Append((char)b);
                return sb.ToString();
            }

            private static string ReadLine(NetworkStream stream, int max)
            {
                var sb = new StringBuilder();
                int b;
                while (sb.Length < max && (b = stream.ReadByte()) >= 0)
                {
                    // CR is dropped and LF ends the line, so "HTTP/1.1 200 OK\r\n" gives "HTTP/1.1
                    // 200 OK". At end of stream, whatever was read is returned.
                    if (b == '\n') break;
                    if (b != '\r') sb.Append((char)b);
                }
                return sb.ToString();
            }
        }
    }
}
