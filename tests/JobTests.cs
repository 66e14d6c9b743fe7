/*
 * Drives the launcher headlessly through Host and checks what it does. An armed config is read at
 * start, rewritten disarmed, and dialled after a delay only if it is fresh. Text typed in the Join
 * Game box is split two ways: lobby IDs go to the game's own flow, and addresses go straight to
 * the client transport. A direct join posts the player's identity to the port above the game port
 * before the island spawns. The version stamp narrates each join and is then put back. Host.Start
 * takes the config text to arm with, or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using FishNet;
using FishNet.Transporting.Multipass;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Driftwood.Connect.Tests
{
    public class LauncherArmTests
    {
        [Fact]
        public void ArmedConfigIsClearedThenJoinsItsServerAfterTheDelay()
        {
            using var server = new Server();
            var started = DateTime.UtcNow;
            // Host.Now stamps the arm with the current time, so it falls inside the freshness
            // window that the refusal test probes.
            var folder = Host.Start(Host.Armed(Host.Now, "localhost", server.Port));

            Assert.Contains($"DriftwoodConnect 0.1.4 armed. target=localhost:{server.Port} autoConnect=True", Host.Log);
            // Arming is one-shot. Before dialling, the launcher rewrites Enable and AutoConnect to
            // false and blanks ArmedAtUtc, but keeps the target port. Contains on the line array
            // needs each line to match exactly.
            var config = File.ReadAllLines(Host.ConfigPath(folder));
            Assert.Contains("Enable = false", config);
            Assert.Contains("AutoConnect = false", config);
            Assert.Contains("ArmedAtUtc = ", config);
            Assert.Contains($"ConnectPort = {server.Port}", config);

            // started is taken before Host.Start, so the elapsed check bounds the time from launch
            // to the first datagram from below by the 0.3 second delay.
            Assert.True(Host.RunUntil(() => server.Datagrams > 0));
            Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(0.3)); // AutoConnectDelaySeconds
            Assert.True(Host.RunUntil(() => Host.IslandUp));
            Assert.Contains("Dialling My Island -> StartConnection returned True.", Host.Log);
            // The island came up after exactly one datagram, so the join dials once and does not
            // dial again while loading.
            Assert.Equal(1, server.Datagrams);
        }

        [Fact]
        public void StaleFutureUndatedOrUnreadableArmsAreRefusedAndCleared()
        {
            // There is one case per refusal rule: older than two hours, stamped ahead of this
            // clock, undated, and unparseable. Each reason text must appear whole inside the
            // logged sentence.
            RefusedAndCleared(DateTime.UtcNow.AddHours(-3).ToString("o"), "from 3 hours ago, past the 2 hour limit");
            RefusedAndCleared(DateTime.UtcNow.AddMinutes(15).ToString("o"), "dated 15 minutes in the FUTURE, so this machine's clock and the stamp disagree");
            RefusedAndCleared("", "not dated (no ArmedAtUtc), so its age cannot be established");
            RefusedAndCleared("last tuesday", "dated with something that is not a timestamp (last tuesday)");
        }

        /// <summary>
        /// A refused arm is still disarmed on disk, so the next launch finds an idle config instead
        /// of the same bad one.
        /// </summary>
        private static void RefusedAndCleared(string armedAtUtc, string reason)
        {
            using var server = new Server();
            var folder = Host.Start(Host.Armed(armedAtUtc, "localhost", server.Port));
            Assert.Contains("found an armed config that is " + reason + ". Not joining anything", Host.Log);
            var config = File.ReadAllLines(Host.ConfigPath(folder));
            Assert.Contains("Enable = false", config);
            Assert.Contains("AutoConnect = false", config);
            Assert.Contains("ArmedAtUtc = ", config);
            // Half a second of frames outlasts the 0.3 second dial delay, so a silent server here
            // means no dial was ever scheduled.
            Host.Frames(0.5);
            Assert.Equal(0, server.Datagrams);
            Assert.DoesNotContain("Dialling", Host.Log);
        }

        [Fact]
        public void DisabledOrAddresslessConfigsJoinNothing()
        {
            using var server = new Server();
            // With enable set to false the launcher takes the idle path and only logs it.
            Host.Start(Host.Armed(Host.Now, "localhost", server.Port, enable: "false"));
            Assert.Contains("DriftwoodConnect 0.1.4 is idle (Client.Enable=false).", Host.Log);

            // AutoConnect is on but the address is empty, so the launcher stays on the menu
            // instead of dialling.
            Host.Start(Host.Armed(Host.Now, "", server.Port));
            Assert.Contains("AutoConnect is on but ConnectAddress is empty. Staying on the menu.", Host.Log);
            // Both starts share one server, so zero datagrams covers the disabled config and the
            // addressless one together.
            Host.Frames(0.5);
            Assert.Equal(0, server.Datagrams);
            Assert.DoesNotContain("Dialling", Host.Log);
        }
    }

    public class MenuJoinTests
    {
        /// <summary>
        /// Read on each access, so it reflects the NetworkManager of the latest Host.Start.
        /// </summary>
        private static Multipass Transports => InstanceFinder.NetworkManager.GetComponent<Multipass>();

        [Fact]
        public void TypedAddressJoinsThatServer()
        {
            using var server = new Server();
            Host.Start(null);
            // The box must take host names and ports: Standard content, no character validation,
            // and up to 64 characters.
            var box = Host.LobbyBox;
            Assert.Equal((TMP_InputField.ContentType.Standard, TMP_InputField.CharacterValidation.None, 64),
                         (box.contentType, box.characterValidation, box.characterLimit));
            Assert.Equal("Enter Lobby ID or IP:Port", ((TMP_Text)box.placeholder).text);

            Assert.True(Host.Type($"localhost:{server.Port}"));
            Assert.Contains($"MenuJoin: joining localhost:{server.Port} typed in the Join Game menu.", Host.Log);
            // The typed port is already on the client transport. Neither the offline-lobby path
            // nor the Steam lobby path is entered.
            Assert.Equal(server.Port, Transports.ClientTransport.GetPort());
            Assert.True(Host.RunUntil(() => Host.IslandUp));
            Assert.Equal(1, server.Datagrams);
            Assert.DoesNotContain("[Game] Joining the offline lobby", Host.Log);
            Assert.DoesNotContain("Looking for Steam lobby", Host.Log);
        }

        [Fact]
        public void LobbyIdsStayVanillaAndOtherLinesFollowTheirBranch()
        {
            Host.Start(null);
            // A line of only digits is a lobby ID, so the game handles it and MenuJoin logs
            // nothing.
            Assert.True(Host.Type("123456"));
            Assert.Contains("[Game] Looking for Steam lobby 123456...", Host.Log);
            Assert.DoesNotContain("MenuJoin", Host.Log);

            // This line is neither a lobby ID nor an address, and Type reports false for it.
            Assert.False(Host.Type("bad host!"));

            // An address that parses but does not resolve is still taken and then fails. The stamp
            // names it, and ConnectionManager is flagged to return to the menu.
            Assert.True(Host.Type("nosuch.invalid:7777"));
            Assert.Equal("Couldn't reach nosuch.invalid:7777.", Host.Stamp.text);
            Assert.True((bool)Host.Field(ConnectionManager.Instance, "_returnToMenuRequested"));

            // With no port typed, the join falls back to 22003.
            Assert.True(Host.Type("localhost"));
            Assert.Contains("MenuJoin: joining localhost:22003 typed in the Join Game menu.", Host.Log);
            Assert.Equal(22003, Transports.ClientTransport.GetPort());
        }
    }

    public class IdentityClaimTests
    {
        /// <summary>
        /// Sets the environment variables the Steam stub reads, giving a signed-in account with a
        /// fixed ID and display name.
        /// </summary>
        private static void SignIn() { Environment.SetEnvironmentVariable("STEAM_STUB_ID", Host.SteamId); Environment.SetEnvironmentVariable("STEAM_STUB_NAME", "Wren"); }

        [Fact]
        public void JoinTellsTheStatusPortWhoThePlayerIsBeforeTheSpawn()
        {
            using var server = new Server();
            Host.Start(null);
            SignIn();
            // The answer waits one second, so the request arrives while IslandUp is still false.
            // This shows the spawn waits on the claim.
            server.AnswerClaim("{\"claim\":\"accepted\"}", pauseMs: 1000);
            Host.Type($"localhost:{server.Port}");

            Assert.True(Host.RunUntil(() => server.Request != null));
            Assert.False(Host.IslandUp);
            Assert.True(Host.RunUntil(() => Host.IslandUp));
            Assert.StartsWith($"POST /api/v1/identity HTTP/1.1\r\nHost: 127.0.0.1:{server.Port + 1}\r\n", server.Request);
            Assert.Contains("{\"clientId\":\"5\",\"steamId\":\"" + Host.SteamId + "\",\"name\":\"Wren\",\"ticket\":\"", server.Request);
            Assert.Contains($"IdentityClaim: told 127.0.0.1:{server.Port + 1} this player's Steam ID for connection 5 in ", Host.Log);
            Assert.Contains("; the saved character follows the player.", Host.Log);
        }

        [Fact]
        public void EveryOtherOutcomeStillBringsTheIslandUp()
        {
            using var server = new Server();
            // A refused claim, an unreadable reply and a missing Steam sign-in each log their
            // reason, but none of them blocks the spawn.
            Join(server, "{\"claim\":\"refused\"}", "the server refused it, so this join stays on a temporary character");
            Join(server, "<html>ok</html>", "the server did not say whether it took the claim.");
            Join(server, null, "IdentityClaim: Steam did not say who is signed in (Steam is not running)", signedIn: false);

            // A Steam join, and the game's own join, are left to the game: no claim.
            Host.Start(null);
            SignIn();
            Host.Type($"localhost:{server.Port}");
            // Setting IsUsingSteam before the island is up is enough for the join to skip the
            // claim.
            ConnectionManager.IsUsingSteam = true;
            Assert.True(Host.RunUntil(() => Host.IslandUp));
            Assert.DoesNotContain("IdentityClaim", Host.Log);
            Host.Start(null);
            SignIn();
            ConnectionManager.Instance.JoinOfflineLobby();
            Assert.True(Host.RunUntil(() => Host.IslandUp));
            Assert.Contains("[Game] Joining the offline lobby on localhost.", Host.Log);
            Assert.DoesNotContain("IdentityClaim", Host.Log);
            // Neither game-driven join reaches the status port, so nothing was recorded after the
            // last Join cleared Request.
            Assert.Null(server.Request);

            // With the status listener stopped, the claim cannot connect. That failure is logged
            // and the island still comes up.
            server.Status.Stop();
            Join(server, null, $"IdentityClaim: could not reach 127.0.0.1:{server.Port + 1} (");
        }

        private static void Join(Server server, string answer, string logged, bool signedIn = true)
        {
            Host.Start(null);
            if (signedIn) SignIn();
            if (answer != null) server.AnswerClaim(answer);
            Host.Type($"localhost:{server.Port}");
            // The wait is 8 seconds here, longer than the other waits, to leave room for a claim
            // that stalls or fails.
            Assert.True(Host.RunUntil(() => Host.IslandUp, 8));
            Assert.Contains(logged, Host.Log);
            // Cleared so the next case, which reuses this server, sees only its own request.
            server.Request = null;
        }
    }

    public class JoinStatusTests
    {
        /// <summary>
        /// Snapshots every stamp property the narration may touch, plus the perma canvas alpha, so
        /// one equality check proves they are all restored.
        /// </summary>
        private static object[] Looks(TextMeshProUGUI stamp, CanvasGroup perma)
        {
            var rect = stamp.rectTransform;
            return new object[] { stamp.text, stamp.fontSize, stamp.enableAutoSizing, stamp.color, stamp.alignment, stamp.textWrappingMode,
                stamp.overflowMode, stamp.enabled, rect.parent, rect.GetSiblingIndex(), rect.anchorMin, rect.anchorMax, rect.pivot,
                rect.anchoredPosition, rect.sizeDelta, rect.GetChild(0).gameObject.activeSelf, stamp.GetComponent<ContentSizeFitter>().enabled, perma.alpha };
        }

        [Fact]
        public void StampNarratesTheJoinThenIsPutBackAsItWas()
        {
            using var server = new Server();
            Host.Start(null);
            var stamp = Host.Stamp;
            var perma = (CanvasGroup)Host.Field(Host.Find<CanvasManager>(), "_permaCanvas");
            // A non-default alpha makes the restore check meaningful, since a reset to 1 would
            // show.
            perma.alpha = 0.5f;
            var before = Looks(stamp, perma);

            Host.Type($"localhost:{server.Port}");
            var shown = new List<string> { stamp.text };
            // While it narrates, the stamp sits directly under the root canvas.
            Assert.Equal(stamp.canvas.rootCanvas.transform, stamp.rectTransform.parent);
            Assert.True(Host.RunUntil(() =>
            {
                // Records each distinct text in order, so the list shows the three phases with
                // nothing extra.
                if (shown.Last() != stamp.text) shown.Add(stamp.text);
                return Host.IslandUp && stamp.text == "v1.0.3";
            }));
            Assert.Equal(new[] { $"Connecting to localhost:{server.Port}", "Connected. Loading the island...", "v1.0.3" }, shown);
            Assert.Equal(before, Looks(stamp, perma));
        }

        [Fact]
        public void FailuresHoldForEightSecondsAndALostConnectionIsNamed()
        {
            Host.Start(null);
            Host.Type("nosuch.invalid:7777");
            // The failure still shows at 7.5 seconds and is gone within 1.5 more, which brackets
            // the eight second hold.
            Host.Frames(7.5);
            Assert.Equal("Couldn't reach nosuch.invalid:7777.", Host.Stamp.text);
            Assert.True(Host.RunUntil(() => Host.Stamp.text == "v1.0.3", 1.5));

            int deadPort;
            // Binding a UDP socket to port 0 and then closing it gives a port with nothing
            // listening. The connection starts there and is then lost.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) deadPort = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            Host.Start(null);
            Host.Type($"127.0.0.1:{deadPort}");
            Assert.True(Host.RunUntil(() => Host.Stamp.text == $"Lost the connection to 127.0.0.1:{deadPort}."));
            Assert.False(Host.IslandUp);
        }

        [Fact]
        public void HeadlessGameStaysMute()
        {
            AudioListener.pause = false;
            AudioListener.volume = 0.7f;
            // Without -batchmode, InstallIfHeadless changes nothing, and a frame leaves audio as
            // it was set.
            Engine.Start(new string[0]);
            Silence.InstallIfHeadless();
            Engine.RunFrame();
            Assert.Equal((false, 0.7f), (AudioListener.pause, AudioListener.volume));

            Engine.Start(new[] { "-batchmode" });
            Silence.InstallIfHeadless();
            Assert.Equal((true, 0f), (AudioListener.pause, AudioListener.volume));
            AudioListener.pause = false;
            AudioListener.volume = 1f;
            // Audio is forced back on and the next frame mutes it again, so the silence is held
            // every frame, not only at install.
            Engine.RunFrame();
            Assert.Equal((true, 0f), (AudioListener.pause, AudioListener.volume));
            // Restarting without arguments leaves a non-headless engine behind.
            Engine.Start(new string[0]);
        }
    }
}
