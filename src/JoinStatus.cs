using System;
using FishNet;
using FishNet.Managing.Client;
using FishNet.Transporting;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Driftwood.Connect
{
    // A visible, self-clearing message for the interval in which a join is running and the screen otherwise
    // says nothing. The sentence goes on the game's version stamp text element, borrowed for as long as it is
    // needed: it is reparented to the root canvas, laid out as a band across the screen, and put back as it
    // was when the message is cleared.
    //
    // Failure here can only produce a missing line of text. Every touch of the game sits in a try/catch, and
    // `Clear` leaves the element as it was before.
    internal static class JoinStatus
    {
        private static TextMeshProUGUI _text;
        private static CanvasGroup _perma;
        private static bool _resolved;

        // Everything touched is put back afterwards, including its original parent and sibling index, and the
        // active state of its children.
        private static string _origText;
        private static float _origFontSize;
        private static Color _origColor;
        private static TextAlignmentOptions _origAlignment;
        private static Vector2 _origAnchorMin;
        private static Vector2 _origAnchorMax;
        private static Vector2 _origPivot;
        private static Vector2 _origAnchoredPos;
        private static Vector2 _origSizeDelta;
        private static bool _origEnabled;
        private static float _origPermaAlpha;
        private static TextWrappingModes _origWrapping;
        private static TextOverflowModes _origOverflow;
        private static bool _origAutoSize;
        private static Transform _origParent;
        private static int _origSiblingIndex;
        private static bool _reparented;
        private static GameObject[] _children;
        private static bool[] _childrenActive;
        private static ContentSizeFitter _fitter;
        private static bool _origFitterEnabled;
        private static bool _hostWarned;
        private static bool _saved;
        private static bool _broken;

        // The band the line is drawn in. Anchors rather than pixels, so a wide band survives any aspect ratio
        // without a measured screen size.
        private static readonly Vector2 BandAnchorMin = new Vector2(0.10f, 0.16f);
        private static readonly Vector2 BandAnchorMax = new Vector2(0.90f, 0.16f);
        private const float BandHeight = 120f;
        private const float BandFontSize = 34f;

        // The message currently on screen, if any.
        private static string _message;
        private static bool _watching;
        // The server the last dial went to, as its join was announced.
        internal static string Dialled;

        internal static void Set(string message)
        {
            _message = message;
            // A new message ends the hold an earlier failure left, so that hold cannot clear it.
            Driver.CancelHold();
            Pump();
        }

        // A join that ends without a world is held on screen for a few seconds and then cleared.
        internal static void Fail(string message)
        {
            Set(message);
            Driver.EnsureExists().HoldThenClear(8f);
        }

        internal static void Clear()
        {
            _message = null;
            // With no snapshot there is nothing to put back, but the message is still dropped, so
            // Pump stops reapplying it.
            if (!_saved || _text == null) { return; }
            try
            {
                _text.text = _origText;
                _text.fontSize = _origFontSize;
                _text.enableAutoSizing = _origAutoSize;
                _text.color = _origColor;
                _text.alignment = _origAlignment;
                _text.textWrappingMode = _origWrapping;
                _text.overflowMode = _origOverflow;
                _text.enabled = _origEnabled;

                RectTransform rect = _text.rectTransform;
                // Sibling index is restored after SetParent, because SetParent appends the element
                // as the last child.
                if (_reparented && _origParent != null)
                {
                    rect.SetParent(_origParent, false);
                    rect.SetSiblingIndex(_origSiblingIndex);
                }
                _reparented = false;

                if (_fitter != null) { _fitter.enabled = _origFitterEnabled; }
                if (_children != null)
                {
                    for (int i = 0; i < _children.Length; i++)
                    {
                        if (_children[i] != null) { _children[i].SetActive(_childrenActive[i]); }
                    }
                }
                _children = null;

                // Anchors and size are written after the element is back under its original
                // parent, so they are interpreted in that parent's space.
                rect.anchorMin = _origAnchorMin;
                rect.anchorMax = _origAnchorMax;
                rect.pivot = _origPivot;
                rect.anchoredPosition = _origAnchoredPos;
                rect.sizeDelta = _origSizeDelta;
                if (_perma != null) { _perma.alpha = _origPermaAlpha; }
            }
            catch (Exception e)
            {
                Break("restoring the version stamp", e);
            }
            // This runs even when the restore threw, so a later message takes a new snapshot and
            // does not reuse a half-applied one.
            _saved = false;
        }

        // Follows the client's connection state, so the message moves on when the connection is up and turns
        // into a failure when it drops while a message is still showing.
        internal static void Watch()
        {
            // The handler is subscribed at most once per session. Without this guard, each menu
            // join would add another handler and repeat the Set and Fail calls.
            if (_watching) { return; }
            _watching = true;
            Driver.EnsureExists();
            ClientManager cm = InstanceFinder.ClientManager;
            if (cm != null) { cm.OnClientConnectionState += OnClientConnectionState; }
        }

        private static void OnClientConnectionState(ClientConnectionStateArgs args)
        {
            if (args.ConnectionState == LocalConnectionState.Started)
            {
                Set("Connected. Loading the island...");
                return;
            }
            // A stop with no message showing is ignored, so ordinary disconnects never put up a
            // failure line.
            if (args.ConnectionState == LocalConnectionState.Stopped && _message != null)
            {
                Fail("Lost the connection to " + (Dialled ?? DriftwoodConnectPlugin.Label()) + ".");
            }
        }

        // The world counts as up when an island exists, the island manager is not loading, and a local player
        // object exists.
        private static bool WorldIsUp()
        {
            try
            {
                // Any exception, such as a type not yet initialised during loading, counts as not
                // up rather than escaping LateUpdate.
                return Island.CurIsland != null && !IslandManager.IsLoading && Player.LocalPlayer != null;
            }
            catch
            {
                return false;
            }
        }

        // ---------------------------------------------------------------------------------------------------------
        // Placing the message. Runs on every frame while a message is up, and everything it does is reapplying
        // the same result, so it can run as often as needed.
        // ---------------------------------------------------------------------------------------------------------
        private static void Pump()
        {
            // `_broken` is never reset, so after one failure the line stays off for the rest of
            // the session.
            if (_message == null || _broken) { return; }
            if (!Resolve()) { return; }

            try
            {
                RectTransform rect = _text.rectTransform;

                // The snapshot is taken once per message, before anything is changed. Later frames
                // see `_saved` and leave it alone, so `Clear` always restores the pre-message
                // state rather than an earlier frame of the band.
                if (!_saved)
                {
                    _origText = _text.text;
                    _origFontSize = _text.fontSize;
                    _origAutoSize = _text.enableAutoSizing;
                    _origColor = _text.color;
                    _origAlignment = _text.alignment;
                    _origWrapping = _text.textWrappingMode;
                    _origOverflow = _text.overflowMode;
                    _origEnabled = _text.enabled;
                    _origParent = rect.parent;
                    _origSiblingIndex = rect.GetSiblingIndex();
                    _origAnchorMin = rect.anchorMin;
                    _origAnchorMax = rect.anchorMax;
                    _origPivot = rect.pivot;
                    _origAnchoredPos = rect.anchoredPosition;
                    _origSizeDelta = rect.sizeDelta;
                    _origPermaAlpha = _perma != null ? _perma.alpha : 1f;
                    _fitter = _text.GetComponent<ContentSizeFitter>();
                    _origFitterEnabled = _fitter != null && _fitter.enabled;
                    int n = rect.childCount;
                    _children = new GameObject[n];
                    _childrenActive = new bool[n];
                    for (int i = 0; i < n; i++)
                    {
                        _children[i] = rect.GetChild(i).gameObject;
                        _childrenActive[i] = _children[i].activeSelf;
                    }
                    _reparented = false;
                    _saved = true;
                }

                // A content size fitter would rewrite the size set below, so it is switched off for as long as
                // the message is up.
                if (_fitter != null && _fitter.enabled)
                {
                    _fitter.enabled = false;
                }

                // The element's children are hidden too, so the band shows the message on its own.
                if (_children != null)
                {
                    for (int i = 0; i < _children.Length; i++)
                    {
                        if (_children[i] != null && _children[i].activeSelf)
                        {
                            _children[i].SetActive(false);
                        }
                    }
                }

                RectTransform host = HostRect();
                if (host != null)
                {
                    // Reparenting runs only while the element is not already under the root
                    // canvas. `_origParent` is read in the snapshot above, before this move, so a
                    // repeated pump cannot record the canvas as the original parent.
                    if (_text.rectTransform.parent != host)
                    {
                        _text.rectTransform.SetParent(host, false);
                        _text.rectTransform.SetAsLastSibling();
                        _reparented = true;
                    }
                }
                else if (!_hostWarned)
                {
                    _hostWarned = true;
                    DriftwoodConnectPlugin.Log.LogWarning("JoinStatus: no root canvas above the version stamp; placing the status against its own parent, which may not be the screen.");
                }

                // Anchors, size and text settings are rewritten every frame over whatever else has been put there.
                rect.anchorMin = BandAnchorMin;
                rect.anchorMax = BandAnchorMax;
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = Vector2.zero;
                rect.sizeDelta = new Vector2(0f, BandHeight);
                if (_text.enableAutoSizing) { _text.enableAutoSizing = false; }
                // The font is only ever raised, never shrunk. A stamp already at 40 stays at 40;
                // one at 18 becomes 34.
                if (_text.fontSize < BandFontSize) { _text.fontSize = BandFontSize; }
                if (_text.textWrappingMode != TextWrappingModes.Normal) { _text.textWrappingMode = TextWrappingModes.Normal; }
                if (_text.overflowMode != TextOverflowModes.Overflow) { _text.overflowMode = TextOverflowModes.Overflow; }
                _text.alignment = TextAlignmentOptions.Center;
                _text.color = Color.white;
                if (!_text.enabled) { _text.enabled = true; }
                if (_text.text != _message) { _text.text = _message; }
                if (_perma != null && _perma.alpha < 1f) { _perma.alpha = 1f; }
            }
            catch (Exception e)
            {
                Break("placing the connecting message", e);
            }
        }

        // The rect of the root canvas above the text element, or null when there is no canvas above it.
        private static RectTransform HostRect()
        {
            Canvas c = _text.canvas;
            if (c == null) { c = _text.GetComponentInParent<Canvas>(); }
            if (c == null) { return null; }
            Transform root = (c.rootCanvas != null ? c.rootCanvas : c).transform;
            return root as RectTransform;
        }

        /// <summary>
        /// The message is nulled so the driver stops pumping and WorldIsUp no longer fires Clear on
        /// a dead line.
        /// </summary>
        private static void Break(string doing, Exception e)
        {
            _broken = true;
            _message = null;
            try { DriftwoodConnectPlugin.Log.LogError("JoinStatus switched itself off for this session while " + doing + ". The join is unaffected; only the on-screen message is gone. " + e); }
            catch { }
        }

        // ---------------------------------------------------------------------------------------------------------
        // Resolution. The text element and the canvas group are read from CanvasManager's singleton by reflection
        // and kept until the element is gone, after which they are looked up afresh.
        // ---------------------------------------------------------------------------------------------------------
        private static bool Resolve()
        {
            if (_text != null) { return true; }
            // Any earlier snapshot belongs to an element that is gone, so it is dropped here. A
            // restore must never write old values onto a newly resolved element.
            _saved = false;
            _reparented = false;

            Type cm = AccessTools.TypeByName("CanvasManager");
            if (cm == null) { return false; }
            object inst = AccessTools.Field(cm, "_instance")?.GetValue(null);
            if (inst == null) { return false; }

            _text = AccessTools.Field(cm, "_versionText")?.GetValue(inst) as TextMeshProUGUI;
            _perma = AccessTools.Field(cm, "_permaCanvas")?.GetValue(inst) as CanvasGroup;

            if (_text == null)
            {
                // Logged once. The line is optional, so its absence is recorded and the join is left to do what
                // it would have done anyway.
                if (!_resolved)
                {
                    _resolved = true;
                    DriftwoodConnectPlugin.Log.LogWarning("CanvasManager._versionText not found; the join will proceed but nothing will narrate it on screen.");
                }
                return false;
            }

            _resolved = true;
            LogHierarchy();
            return true;
        }

        // The element's hierarchy is written to the log when it is resolved: anchors and sizes, children, and
        // the canvases and layout components along the way.
        private static void LogHierarchy()
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("JoinStatus host element: screen ").Append(Screen.width).Append('x').Append(Screen.height);
                RectTransform rect = _text.rectTransform;
                int depth = 0;
                // The walk is capped at 16 levels so the log line stays bounded.
                for (Transform t = rect; t != null && depth < 16; t = t.parent, depth++)
                {
                    sb.Append(depth == 0 ? "\n  stamp " : "\n  parent ").Append(t.name);
                    RectTransform tr = t as RectTransform;
                    if (tr != null)
                    {
                        sb.Append(" anchors(").Append(Format(tr.anchorMin)).Append("..").Append(Format(tr.anchorMax)).Append(')')
                          .Append(" pos ").Append(Format(tr.anchoredPosition)).Append(" size ").Append(Format(tr.sizeDelta))
                          .Append(" rect ").Append(Format(tr.rect.size));
                    }
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null)
                    {
                        sb.Append(" [Canvas ").Append(c.renderMode).Append(c.isRootCanvas ? " ROOT" : "").Append(']');
                        CanvasScaler cs = t.GetComponent<CanvasScaler>();
                        if (cs != null) { sb.Append(" [CanvasScaler ").Append(cs.uiScaleMode).Append(' ').Append(Format(cs.referenceResolution)).Append(']'); }
                    }
                    if (t.GetComponent<CanvasGroup>() != null) { sb.Append(" [CanvasGroup]"); }
                    if (t.GetComponent<LayoutGroup>() != null) { sb.Append(" [LayoutGroup]"); }
                    if (t.GetComponent<ContentSizeFitter>() != null) { sb.Append(" [ContentSizeFitter]"); }
                }
                for (int i = 0; i < rect.childCount; i++)
                {
                    Transform ch = rect.GetChild(i);
                    sb.Append("\n  child ").Append(ch.name).Append(ch.gameObject.activeSelf ? "" : " (inactive)");
                    RectTransform cr = ch as RectTransform;
                    if (cr != null) { sb.Append(" anchors(").Append(Format(cr.anchorMin)).Append("..").Append(Format(cr.anchorMax)).Append(") size ").Append(Format(cr.sizeDelta)); }
                }
                DriftwoodConnectPlugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception e)
            {
                DriftwoodConnectPlugin.Log.LogWarning("JoinStatus: could not describe the version stamp's hierarchy: " + e.Message);
            }
        }

        private static string Format(Vector2 v)
        {
            return "(" + v.x.ToString("0.##") + "," + v.y.ToString("0.##") + ")";
        }

        // ---------------------------------------------------------------------------------------------------------
        // The driver. A hidden object that ticks every frame after the game's own updates, reapplying the message
        // and clearing it when its time is up or the world has come up. It does nothing when no message is up.
        // ---------------------------------------------------------------------------------------------------------
        private sealed class Driver : MonoBehaviour
        {
            private static Driver _self;
            private float _clearAt = -1f;

            internal static Driver EnsureExists()
            {
                if (_self != null) { return _self; }
                GameObject go = new GameObject("Driftwood.JoinStatus");
                DontDestroyOnLoad(go);
                // HideAndDontSave together with DontDestroyOnLoad keeps one driver alive across
                // scene loads and out of the hierarchy. `_self` is what prevents a second one.
                go.hideFlags = HideFlags.HideAndDontSave;
                _self = go.AddComponent<Driver>();
                return _self;
            }

            // The message is left up for the given number of seconds and then cleared.
            internal void HoldThenClear(float seconds)
            {
                // Real time is used, so a paused or rescaled Time.timeScale does not stretch the
                // hold.
                _clearAt = Time.realtimeSinceStartup + seconds;
            }

            internal static void CancelHold() { if (_self != null) { _self._clearAt = -1f; } }

            private void LateUpdate()
            {
                JoinStatus.Pump();
                // A pending hold takes priority: a failure stays up for its full time even if the
                // world comes up meanwhile. A value of -1 means no hold.
                if (_clearAt > 0f && Time.realtimeSinceStartup >= _clearAt)
                {
                    _clearAt = -1f;
                    JoinStatus.Clear();
                    return;
                }
                // A leftover line on a world that is up is cleared here, whatever else has or has not cleared it.
                if (JoinStatus._message != null && _clearAt < 0f && JoinStatus.WorldIsUp())
                {
                    JoinStatus.Clear();
                }
            }
        }
    }
}
