using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Driftwood.Connect;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Everything the plugin keeps is static and Unity's stand-in is one world per process: no parallel runs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Driftwood.Connect.Tests
{
    // Starts the plugin as example/ does (BepInEx's kept GameObject, then the main menu) in a game folder
    // of its own, and runs frames.
    internal static class Host
    {
        internal const string SteamId = "76561198000000042";
        private static readonly StringWriter Output = new StringWriter();

        static Host() { Console.SetOut(TextWriter.Synchronized(Output)); }

        internal static string Log { get { lock (Output) return Output.ToString(); } }

        // config: the file's text, or null for none. Steam starts signed out.
        internal static string Start(string config)
        {
            var folder = Directory.CreateTempSubdirectory("driftwood-").FullName;
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
                File.WriteAllText(ConfigPath(folder), config);
            }
            Directory.SetCurrentDirectory(folder);
            Environment.SetEnvironmentVariable("STEAM_STUB_ID", null);
            // A new process would hold no patches, no arm and no message on screen.
            new Harmony(DriftwoodConnectPlugin.Guid).UnpatchAll(DriftwoodConnectPlugin.Guid);
            DriftwoodConnectPlugin.SessionArmed = false;
            JoinStatus.Clear();
            var driver = typeof(JoinStatus).GetNestedType("Driver", BindingFlags.NonPublic);
            var self = driver.GetField("_self", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            if (self != null) driver.GetField("_clearAt", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(self, -1f);
            lock (Output) Output.GetStringBuilder().Clear();

            var bepInEx = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(bepInEx);
            bepInEx.AddComponent<DriftwoodConnectPlugin>();
            MainMenuScene.Load();
            Engine.RunFrame();
            return folder;
        }

        internal static string ConfigPath(string folder) =>
            Path.Combine(folder, "BepInEx", "config", "com.quatarex.driftwood.connect.cfg");

        // The launcher's arm.
        internal static string Armed(string armedAtUtc, string address, int port, string label = "My Island", string enable = "true") =>
            "[Client]\nEnable = " + enable + "\nAutoConnect = true\nConnectAddress = " + address + "\nConnectPort = " + port +
            "\nServerLabel = " + label + "\nAutoConnectDelaySeconds = 0.3\nArmedAtUtc = " + armedAtUtc + "\n";

        internal static string Now => DateTime.UtcNow.ToString("o");

        internal static bool RunUntil(Func<bool> done, double seconds = 5)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > until) return false;
                Engine.RunFrame();
                Thread.Sleep(5);
            }
            return true;
        }

        internal static void Frames(double seconds) { RunUntil(() => false, seconds); }

        internal static bool IslandUp => Island.CurIsland != null && !IslandManager.IsLoading;

        internal static TextMeshProUGUI Stamp => (TextMeshProUGUI)Field(Find<CanvasManager>(), "_versionText");
        internal static TMP_InputField LobbyBox => (TMP_InputField)Field(Find<ButtonManager>(), "_lobbyIdInputField");

        // Types the line into the lobby box and presses Join if it is enabled; false when it is greyed out.
        internal static bool Type(string line)
        {
            var join = (Button)Field(Find<ButtonManager>(), "_joinByIDButton");
            LobbyBox.text = line;
            if (join.enabled) join.onClick.Invoke();
            return join.enabled;
        }

        internal static T Find<T>() => GameObject.Find("Managers").GetComponent<T>();

        internal static object Field(object owner, string name) => AccessTools.Field(owner.GetType(), name).GetValue(owner);
    }

    // The game's server as the tests need it, on loopback: a game port that answers every datagram with
    // connection id 5, and a status port (game port + 1) that answers one claim when asked to.
    internal sealed class Server : IDisposable
    {
        internal readonly int Port;
        internal readonly TcpListener Status;
        private readonly UdpClient _game;
        internal int Datagrams;
        internal volatile string Request;

        internal Server()
        {
            while (true)
            {
                _game = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                Port = ((IPEndPoint)_game.Client.LocalEndPoint).Port;
                try { Status = new TcpListener(IPAddress.Loopback, Port + 1); Status.Start(); break; }
                catch (SocketException) { _game.Dispose(); }
            }
            new Thread(() =>
            {
                try
                {
                    for (IPEndPoint from = null; ; from = null)
                    {
                        _game.Receive(ref from);
                        Interlocked.Increment(ref Datagrams);
                        _game.Send(Encoding.ASCII.GetBytes("5"), 1, from);
                    }
                }
                catch (Exception) { } // closed
            }) { IsBackground = true }.Start();
        }

        // Answers the next claim, after a pause, with a 200 and this body.
        internal void AnswerClaim(string body, int pauseMs = 0)
        {
            new Thread(() =>
            {
                TcpClient client;
                try { client = Status.AcceptTcpClient(); }
                catch (SocketException) { return; } // stopped
                using var _ = client;
                var stream = client.GetStream();
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)stream.ReadByte());
                int length = int.Parse(head.ToString().Split("\r\n").First(l => l.StartsWith("Content-Length:")).Substring(15));
                var bytes = new byte[length];
                for (int got = 0; got < length;) got += stream.Read(bytes, got, length - got);
                Thread.Sleep(pauseMs);
                stream.Write(Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\n\r\n" + body));
                Request = head + Encoding.UTF8.GetString(bytes);
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _game.Dispose();
            Status.Stop();
        }
    }
}
