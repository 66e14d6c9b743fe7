using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using FishNet;
using FishNet.Managing;
using FishNet.Transporting;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace Driftwood.Connect
{
    // Tells the host's hub this player's Steam ID before the game spawns the player, so the
    // saved character can follow the account instead of the join slot.
    //
    // The claim rides as a prefix of Client.InitializeLocal: it sets the local client and
    // builds the spawn-player enumerator the same way the game does, then runs the claim,
    // bounded by a timeout, before letting that enumerator run. When anything is missing,
    // the stock method runs unchanged.
    internal static class IdentityClaim
    {
        private static MethodInfo _sendSpawnPlayer;
        private static MethodInfo _setLocalClient;

        // Where the running join is going and which game port it uses.
        private static string _host;
        private static int _gamePort;

        /// <summary>
        /// The budget is shared by both attempts. One attempt can outlast it, since connect, send
        /// and read each allow 2.5 s. The coroutine stops waiting at 6 s and leaves that worker to
        /// finish alone.
        /// </summary>
        private const float ClaimBudgetSeconds = 6f;   // give up and join normally after this
        private const int AttemptTimeoutMs = 2500;     // per connect/send/read phase

        internal static bool Applied { get; private set; }

        internal static bool Apply(Harmony harmony)
        {
            MethodInfo initializeLocal = AccessTools.Method(typeof(Client), "InitializeLocal");
            _sendSpawnPlayer = AccessTools.Method(typeof(Client), "SendSpawnPlayer");
            _setLocalClient = AccessTools.PropertySetter(typeof(Client), "LocalClient");
            // The return type is checked here because Invoke's result is cast to IEnumerator in
            // the prefix.
            if (initializeLocal == null || _sendSpawnPlayer == null || _setLocalClient == null
                || !typeof(IEnumerator).IsAssignableFrom(_sendSpawnPlayer.ReturnType))
            {
                // Not an error: the join still works without a claim.
                DriftwoodConnectPlugin.L.LogWarning(
                    "IdentityClaim: the game's spawn path moved (initializeLocal=" + (initializeLocal != null) +
                    " sendSpawnPlayer=" + (_sendSpawnPlayer != null) +
                    " localClientSetter=" + (_setLocalClient != null) +
                    "). Joins still work; the server will key characters on the join slot.");
                return false;
            }

            harmony.Patch(
                initializeLocal,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(IdentityClaim), nameof(InitializeLocalPrefix))));
            Applied = true;
            return true;
        }

        // Called by ConnectPatch right after a join attempt to a typed address has started.
        internal static void Arm(string host, int gamePort)
        {
            // These are plain statics, so only one join is armed at a time and a later Arm
            // overwrites an earlier one.
            _host = host;
            _gamePort = gamePort;
        }

        internal static void Disarm()
        {
            _host = null;
            _gamePort = 0;
        }

        private static bool InitializeLocalPrefix(Client __instance)
        {
            // One-shot per join attempt.
            string host = _host;
            int gamePort = _gamePort;
            // Cleared before any early return, so one Arm serves at most one InitializeLocal call,
            // even when the claim is then skipped.
            Disarm();
            if (string.IsNullOrEmpty(host)) return true; // never armed: not a joiner
            // A Steam join never claims, even when armed.
            if (ConnectionManager.IsUsingSteam) return true;

            try
            {
                // This process is a host, not a joiner.
                NetworkManager selectedNetworkManager = InstanceFinder.NetworkManager;
                if (selectedNetworkManager != null && selectedNetworkManager.IsServerStarted)
                    return true;
            }
            catch
            {
                // No selected manager at all still means no server to ask.
            }

            int statusPort = ClaimRules.StatusPortFor(gamePort);
            // Game port 0 or 65535 yields no status port, so there is no claim.
            if (statusPort == 0) return true;

            if (!TryReadSteam(out ulong steamId, out string name)) return true;

            int clientId;
            try { clientId = __instance.Owner.ClientId; }
            catch { return true; }
            // A negative connection id is not sent.
            if (clientId < 0) return true;

            IEnumerator spawn;
            try
            {
                // Continue the game's InitializeLocal path: select the same local Client,
                // then obtain the same spawn-player enumerator and run it after the claim.
                _setLocalClient.Invoke(null, new object[] { __instance });
                spawn = (IEnumerator)_sendSpawnPlayer.Invoke(__instance, null);
                if (spawn == null)
                    return true;
            }
            catch (Exception e)
            {
                DriftwoodConnectPlugin.L.LogWarning(
                    "IdentityClaim: could not stage the spawn (" + e.Message + "); joining without a claim.");
                return true;
            }
            // The coroutine belongs to this Client, so the spawn runs only while this Client keeps
            // running coroutines.
            __instance.StartCoroutine(ClaimThenSpawn(host, statusPort, clientId, steamId, name, spawn));
            // False skips the stock body. From here, spawning is ClaimThenSpawn's job alone.
            return false;
        }

        private static bool TryReadSteam(out ulong steamId, out string name)
        {
            steamId = 0;
            name = null;
            try { steamId = SteamUser.GetSteamID().m_SteamID; }
            catch (Exception e)
            {
                // No Steam, no claim: the server falls back to the join slot.
                DriftwoodConnectPlugin.L.LogWarning(
                    "IdentityClaim: Steam did not say who is signed in (" + e.Message +
                    "). Joining anyway; the server will key this character on the join slot.");
                return false;
            }
            if (!ClaimRules.IsClaimableSteamId(steamId))
            {
                DriftwoodConnectPlugin.L.LogWarning("IdentityClaim: Steam reported an id that is not a player account; not sending it.");
                return false;
            }
            // A missing persona name still lets the claim go out. The body then carries only the
            // two ids.
            try { name = SteamFriends.GetPersonaName(); } catch {}
            return true;
        }

        // Runs on the client's own coroutine. Claims first (bounded), then runs the vanilla
        // spawn-player enumerator.
        private static IEnumerator ClaimThenSpawn(
            string host, int statusPort, int clientId, ulong steamId, string name, IEnumerator spawn)
        {
            string request = ClaimRules.BuildRequest(host, statusPort, ClaimRules.BuildBody(clientId, steamId, name));
            // Real time is used, so a changed time scale neither stretches nor shrinks the budget.
            float started = Time.realtimeSinceStartup;

            string failure = null;
            bool sent = false;
            for (int attempt = 1; attempt <= 2 && !sent; attempt++)
            {
                var job = new ClaimJob(host, statusPort, request);
                // Each attempt gets its own job. A job that outlives the wait keeps running, and
                // its result is never read.
                ThreadPool.QueueUserWorkItem(_ => job.Run());
                while (!job.Done && Time.realtimeSinceStartup - started < ClaimBudgetSeconds)
                    yield return null;

                if (job.Done && job.Ok) { sent = true; break; }
                failure = job.Done ? job.Failure : "no answer within " + ClaimBudgetSeconds.ToString() + " s";
                if (Time.realtimeSinceStartup - started >= ClaimBudgetSeconds) break;
                // Example: if the first attempt is refused at 0.1 s, the second starts at about
                // 0.6 s and gets the remaining 5.4 s or so.
                yield return new WaitForSecondsRealtime(0.5f);
            }

            float ms = (Time.realtimeSinceStartup - started) * 1000f;
            if (sent)
            {
                DriftwoodConnectPlugin.L.LogInfo(
                    "IdentityClaim: told " + host + ":" + statusPort +
                    " this player's Steam ID for connection " + clientId + " in " +
                    Math.Round(ms) + " ms; the saved character follows the player.");
            }
            else
            {
                DriftwoodConnectPlugin.L.LogWarning(
                    "IdentityClaim: could not reach " + host + ":" + statusPort +
                    " (" + failure + "). Joining anyway; on this join the server keys the" +
                    " character on the join slot.");
            }
            // Unity runs the yielded enumerator to its end inside this coroutine. This happens
            // whether or not the claim was recorded.
            yield return spawn;
        }

        // One claim attempt on a worker thread: connect, send the request, read the status line.
        private sealed class ClaimJob
        {
            private readonly string _host;
            private readonly int _port;
            private readonly string _request;

            /// <summary>
            /// Done is written last, in finally. Once the main thread sees it true, Ok and Failure
            /// are already written.
            /// </summary>
            internal volatile bool Done;
            internal bool Ok;
            internal string Failure;

            internal ClaimJob(string host, int port, string request)
            {
                _host = host;
                _port = port;
                _request = request;
            }

            internal void Run()
            {
                try
                {
                    IPAddress address = Resolve(_host);
                    if (address == null)
                    {
                        Failure = "could not resolve " + _host;
                        return;
                    }
                    using (var client = new TcpClient(address.AddressFamily))
                    {
                        IAsyncResult connecting = client.BeginConnect(address, _port, null, null);
                        // On a timeout, the using block closes the client while the connect is
                        // still pending.
                        if (!connecting.AsyncWaitHandle.WaitOne(AttemptTimeoutMs))
                        {
                            Failure = "the status port did not answer";
                            return;
                        }
                        // A refused connection throws here and ends up as the Failure text.
                        client.EndConnect(connecting);
                        client.SendTimeout = AttemptTimeoutMs;
                        client.ReceiveTimeout = AttemptTimeoutMs;
                        NetworkStream stream = client.GetStream();
                        byte[] bytes = Encoding.UTF8.GetBytes(_request);
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Flush();
                        // Only the status line is read, capped at 256 characters. The rest of the
                        // reply is left unread, and Connection: close ends it.
                        string statusLine = ReadLine(stream, 256);
                        Ok = ClaimRules.IsOkStatusLine(statusLine);
                        if (!Ok) Failure = "the server answered \"" + statusLine + "\"";
                    }
                }
                catch (Exception e)
                {
                    Failure = e.GetType().Name + ": " + e.Message;
                }
                finally
                {
                    Done = true;
                }
            }

            // A literal address as it is; otherwise the first IPv4 address, else the first one.
            private static IPAddress Resolve(string host)
            {
                if (IPAddress.TryParse(host, out IPAddress literal)) return literal;

                // An unknown name throws here, and Run records that as the failure.
                IPAddress[] addresses = Dns.GetHostAddresses(host);
                foreach (IPAddress candidate in addresses)
                {
                    // An IPv4 address is preferred when the name has both kinds.
                    if (candidate.AddressFamily == AddressFamily.InterNetwork) return candidate;
                }
                return addresses.Length == 0 ? null : addresses[0];
            }

            private static string ReadLine(NetworkStream stream, int max)
            {
                var sb = new StringBuilder();
                int value;
                while (sb.Length < max && (value = stream.ReadByte()) >= 0)
                {
                    if (value == '\n') break;
                    // Each byte becomes one char and CR is dropped, so "HTTP/1.1 200 OK\r\n" reads
                    // as "HTTP/1.1 200 OK". An early end of stream returns what arrived.
                    if (value != '\r') sb.Append((char)value);
                }
                return sb.ToString();
            }
        }
    }
}
