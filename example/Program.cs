// The start: plays BepInEx's and Unity's part around the plugin, in the game folder (the current
// directory), and stands in for the screen. Each line on standard input is typed into the Join Game
// menu's lobby box, then Join is pressed if it is enabled. Runs until standard input ends.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Driftwood.Connect;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

Engine.Start(args);

// BepInEx: before the game's first scene, a kept GameObject gets the plugin.
var bepInEx = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(bepInEx);
bepInEx.AddComponent<DriftwoodConnectPlugin>();

MainMenuScene.Load();
var stamp = GameObject.Find("VersionText").GetComponent<TextMeshProUGUI>();
var lobbyBox = GameObject.Find("LobbyIdInput").GetComponent<TMP_InputField>();
var join = GameObject.Find("JoinByIdButton").GetComponent<Button>();

var typed = new ConcurrentQueue<string>();
// Its own thread, so that no pool thread the plugin's claim needs is held by the wait for input.
var input = new Thread(() => { string line; while ((line = Console.ReadLine()) != null) typed.Enqueue(line); }) { IsBackground = true };
input.Start();

string shown = null, audio = null, box = null;
while (input.IsAlive || !typed.IsEmpty)
{
    Engine.RunFrame();
    if (typed.TryDequeue(out var line))
    {
        Console.WriteLine("[Screen] typed into the lobby box: " + line);
        lobbyBox.text = line;
        if (join.enabled) join.onClick.Invoke();
        else Console.WriteLine("[Screen] Join is greyed out.");
    }
    var nowShown = stamp.enabled ? stamp.text : "";
    if (nowShown != shown) Console.WriteLine("[Screen] version stamp: " + (shown = nowShown));
    var nowBox = ((TMP_Text)lobbyBox.placeholder).text;
    if (nowBox != box) Console.WriteLine("[Screen] lobby box: " + (box = nowBox));
    var nowAudio = "paused=" + AudioListener.pause + " volume=" + AudioListener.volume;
    if (nowAudio != audio) Console.WriteLine("[Screen] audio: " + (audio = nowAudio));
    Thread.Sleep(16);
}
