// Stand-in for the game's own classes (not rebuilt): its main menu (ConnectionManager, ButtonManager's
// Join Game menu, CanvasManager's version stamp, MainMenuManager), what runs Steam's callbacks, and the
// local Client whose spawn brings the island up. MainMenuScene builds the menu as the game's scene holds it.
// The private members that the plugin finds by name keep their names and kinds.
using System;
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Object;
using FishNet.Transporting;
using FishNet.Transporting.Multipass;
using FishNet.Transporting.UTP;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// MainMenuScene.Load builds the menu through Engine.LoadScene: a network manager kept across loads
/// and made only when none exists, a SteamManager, a canvas holding the "v1.0.3" version stamp, the
/// lobby box with its placeholder and the Join button, and last a Managers object carrying the four
/// menu components. ButtonManager enables Join only while the box text parses as a ulong, and
/// pressing it just prints that lobby ID. JoinOfflineLobby selects UnityTransport, dials localhost
/// and sets the expectation flag. The first connection state after that either creates a Client,
/// whose coroutine keeps IslandManager.IsLoading true for 0.5 s before making the Island and
/// Player, or requests a return to the menu that the next Update merely logs.
/// </summary>
public class ConnectionManager : MonoBehaviour
{
    public static ConnectionManager Instance { get; private set; }
    public static bool IsUsingSteam = true;

    private Multipass _multipass;
    private bool _clientConnectionExpected;
    private bool _returnToMenuRequested;

    private void Awake()
    {
        Instance = this;
        _multipass = InstanceFinder.NetworkManager.GetComponent<Multipass>();
        InstanceFinder.ClientManager.OnClientConnectionState += OnClientConnectionState;
    }

    private void OnDestroy() { InstanceFinder.ClientManager.OnClientConnectionState -= OnClientConnectionState; }

    // The stock offline-lobby join: this machine's own host, over UnityTransport.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JoinOfflineLobby()
    {
        Console.WriteLine("[Game] Joining the offline lobby on localhost.");
        IsUsingSteam = false;
        _multipass.SetClientTransport<UnityTransport>();
        _multipass.ClientTransport.SetClientAddress("localhost");
        _clientConnectionExpected = true;
        _multipass.ClientTransport.StartConnection(false);
    }

    // An expected connection that starts gets the local Client; one that stops sends the game back.
    private void OnClientConnectionState(ClientConnectionStateArgs args)
    {
        if (!_clientConnectionExpected) return;
        _clientConnectionExpected = false;
        if (args.ConnectionState != LocalConnectionState.Started) { _returnToMenuRequested = true; return; }
        var client = new GameObject("Client").AddComponent<Client>();
        client.Owner = InstanceFinder.ClientManager.Connection;
        client.InitializeLocal();
    }

    private void Update()
    {
        if (!_returnToMenuRequested) return;
        _returnToMenuRequested = false;
        Console.WriteLine("[Game] Back to the main menu.");
    }
}

public class MainMenuManager : MonoBehaviour
{
    // The menu's join animation; nothing is drawn here.
    public static void CrashAnimation() { }
}

// The Join Game menu: a lobby-ID box, digits only, and its Join button.
public class ButtonManager : MonoBehaviour
{
    private TMP_InputField _lobbyIdInputField;
    private Button _joinByIDButton;

    private void Awake()
    {
        _lobbyIdInputField = GameObject.Find("LobbyIdInput").GetComponent<TMP_InputField>();
        _joinByIDButton = GameObject.Find("JoinByIdButton").GetComponent<Button>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        _lobbyIdInputField.contentType = TMP_InputField.ContentType.IntegerNumber;
        _lobbyIdInputField.characterValidation = TMP_InputField.CharacterValidation.Integer;
        _lobbyIdInputField.characterLimit = 20;
        _lobbyIdInputField.onValueChanged.AddListener(OnLobbyIDInputFieldChange);
        _joinByIDButton.onClick.AddListener(JoinByIDButton);
        _joinByIDButton.enabled = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLobbyIDInputFieldChange(string text)
    {
        _joinByIDButton.enabled = ulong.TryParse(text, out _);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JoinByIDButton()
    {
        ulong.TryParse(_lobbyIdInputField.text, out ulong lobbyId);
        Console.WriteLine($"[Game] Looking for Steam lobby {lobbyId}...");
    }
}

public class CanvasManager : MonoBehaviour
{
#pragma warning disable CS0414 // read by the plugin, by name
    private static CanvasManager _instance;
    private TextMeshProUGUI _versionText;
    private CanvasGroup _permaCanvas;
#pragma warning restore CS0414

    private void Awake()
    {
        _instance = this;
        _versionText = GameObject.Find("VersionText").GetComponent<TextMeshProUGUI>();
        _permaCanvas = GameObject.Find("PermaCanvas").GetComponent<CanvasGroup>();
    }
}

public class SteamManager : MonoBehaviour
{
    private void Update() { SteamAPI.RunCallbacks(); }
}

public class Client : NetworkBehaviour
{
    public static Client LocalClient { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeLocal()
    {
        LocalClient = this;
        StartCoroutine(SendSpawnPlayer());
    }

    private IEnumerator SendSpawnPlayer()
    {
        IslandManager.IsLoading = true;
        yield return new WaitForSeconds(0.5f);
        Island.CurIsland = new GameObject("Island").AddComponent<Island>();
        Player.LocalPlayer = new GameObject("Player").AddComponent<Player>();
        IslandManager.IsLoading = false;
        Console.WriteLine($"[Game] The island is up; player {Owner.ClientId} spawned.");
    }
}

public class Island : MonoBehaviour
{
    public static Island CurIsland { get; set; }
}

public static class IslandManager
{
    public static bool IsLoading { get; set; }
}

public class Player : MonoBehaviour
{
    public static Player LocalPlayer { get; set; }
}

public static class MainMenuScene
{
    public static void Load() { Engine.LoadScene(Build); }

    private static void Build()
    {
        IslandManager.IsLoading = false;
        // The network manager outlives the menu, as FishNet keeps it.
        if (InstanceFinder.NetworkManager == null)
            UnityEngine.Object.DontDestroyOnLoad(new GameObject("NetworkManager",
                typeof(NetworkManager), typeof(ClientManager), typeof(Multipass), typeof(UnityTransport)));
        new GameObject("SteamManager", typeof(SteamManager));

        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
        canvas.GetComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        canvas.GetComponent<CanvasScaler>().referenceResolution = new Vector2(1920, 1080);
        var corner = Element("Corner", Element("PermaCanvas", canvas, typeof(CanvasGroup)), typeof(LayoutGroup));
        Element("BuildNote", corner);
        var stamp = Element("VersionText", corner, typeof(TextMeshProUGUI), typeof(ContentSizeFitter));
        Element("Logo", stamp);
        var text = stamp.GetComponent<TextMeshProUGUI>();
        text.text = "v1.0.3";
        text.fontSize = 18f;
        text.enableAutoSizing = true;
        text.color = new Color(0.8f, 0.8f, 0.8f, 0.6f);
        text.alignment = TextAlignmentOptions.BottomRight;
        text.overflowMode = TextOverflowModes.Ellipsis;
        var rect = text.rectTransform;
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, 0f);
        rect.anchoredPosition = new Vector2(-12f, 8f);
        rect.sizeDelta = new Vector2(160f, 30f);

        var box = Element("LobbyIdInput", canvas, typeof(TMP_InputField));
        var placeholder = Element("Placeholder", box, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        placeholder.text = "Enter Lobby ID";
        box.GetComponent<TMP_InputField>().placeholder = placeholder;
        Element("JoinByIdButton", canvas, typeof(Button));

        new GameObject("Managers", typeof(ConnectionManager), typeof(ButtonManager), typeof(CanvasManager), typeof(MainMenuManager));
    }

    private static GameObject Element(string name, GameObject parent, params Type[] components)
    {
        var element = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray());
        element.transform.SetParent(parent.transform, false);
        return element;
    }
}
