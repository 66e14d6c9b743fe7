using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Driftwood.Connect
{
    // A client that was not started through the launcher has no address to read and sits in its own menu
    // offering nothing but lobby browsing. The game's "Join Game" menu already has a text box for a lobby
    // ID; ButtonManager.OnLobbyIDInputFieldChange wants the box to parse as an integer and greys the Join
    // button out otherwise. This widens that box to also take an address, and joins that address when the
    // Join button is pressed.
    internal static class MenuJoin
    {
        private static FieldInfo _fLobbyIdInputField;
        private static FieldInfo _fJoinByIDButton;

        // The last address typed, waiting for the connect to take it.
        private static string _pendingHost;
        private static int _pendingPort;
        private static bool _changeWarned;

        internal static bool Applied { get; private set; }

        internal static bool Apply(Harmony harmony)
        {
            MethodInfo change = AccessTools.Method(typeof(ButtonManager), "OnLobbyIDInputFieldChange");
            MethodInfo join = AccessTools.Method(typeof(ButtonManager), "JoinByIDButton");
            MethodInfo start = AccessTools.Method(typeof(ButtonManager), "Start");
            _fLobbyIdInputField = AccessTools.Field(typeof(ButtonManager), "_lobbyIdInputField");
            _fJoinByIDButton = AccessTools.Field(typeof(ButtonManager), "_joinByIDButton");

            if (change == null || join == null || _fLobbyIdInputField == null || _fJoinByIDButton == null)
            {
                // Addresses cannot be offered in this build's menu. Nothing else depends on this; the
                // launcher path needs none of it, and the log says plainly what is missing.
                DriftwoodConnectPlugin.Log.LogWarning("MenuJoin: the Join Game menu moved (change=" + (change != null) +
                    " join=" + (join != null) + " field=" + (_fLobbyIdInputField != null) + " button=" + (_fJoinByIDButton != null) +
                    "). Addresses cannot be typed in the menu this build; the launcher path is unaffected.");
                return false;
            }

            // Postfix, not prefix: the vanilla handler decides first, and this only corrects its verdict.
            harmony.Patch(change, postfix: new HarmonyMethod(AccessTools.Method(typeof(MenuJoin), nameof(ChangePostfix))));
            harmony.Patch(join, prefix: new HarmonyMethod(AccessTools.Method(typeof(MenuJoin), nameof(JoinPrefix))));

            // The box is set up again in Start, so the widening is applied there after it.
            if (start != null)
            {
                harmony.Patch(start, postfix: new HarmonyMethod(AccessTools.Method(typeof(MenuJoin), nameof(StartPostfix))));
            }

            Applied = true;
            return true;
        }

        internal static bool TryTakePending(out string host, out int port, out string label)
        {
            // The pending address is taken at most once. Taking it clears it, so a later connect
            // with no typed address falls back to its other source.
            if (string.IsNullOrEmpty(_pendingHost)) { host = null; port = 0; label = null; return false; }
            host = _pendingHost;
            port = _pendingPort;
            label = LabelFor(host, port);
            _pendingHost = null;
            _pendingPort = 0;
            return true;
        }

        // Opens the box to the widened kind of line (lobby IDs stay all digits, so nothing that works
        // today is displaced) and says in the box what it now takes.
        private static void StartPostfix(ButtonManager __instance)
        {
            try
            {
                TMP_InputField field = _fLobbyIdInputField.GetValue(__instance) as TMP_InputField;
                if (field == null) { return; }
                if (field.contentType != TMP_InputField.ContentType.Standard) { field.contentType = TMP_InputField.ContentType.Standard; }
                if (field.characterValidation != TMP_InputField.CharacterValidation.None) { field.characterValidation = TMP_InputField.CharacterValidation.None; }
                // Only a positive limit under 64 is raised. Zero means unlimited and is left as it
                // is.
                if (field.characterLimit > 0 && field.characterLimit < 64) { field.characterLimit = 64; }

                TMP_Text placeholder = field.placeholder as TMP_Text;
                // Extends the existing label rather than replacing it. Guarded so the note is not
                // appended twice.
                if (placeholder != null && !string.IsNullOrEmpty(placeholder.text) && placeholder.text.Length <= 24
                    && placeholder.text.IndexOf("IP", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    placeholder.text = placeholder.text + " or IP:Port";
                }
            }
            catch (Exception e)
            {
                DriftwoodConnectPlugin.Log.LogWarning("MenuJoin: could not widen the lobby-ID box (" + e.Message + "). Pasting an address may not work this session.");
            }
        }

        // The vanilla branch only re-enables the button when the contents parse as an integer, so a
        // typed address leaves it greyed out; this puts it back on whenever the contents form an
        // address the join prefix will accept.
        private static void ChangePostfix(ButtonManager __instance)
        {
            try
            {
                Button button = _fJoinByIDButton.GetValue(__instance) as Button;
                // An already enabled button means the vanilla handler accepted the text, so the
                // parse is skipped.
                if (button == null || button.enabled) { return; }

                TMP_InputField field = _fLobbyIdInputField.GetValue(__instance) as TMP_InputField;
                if (field == null) { return; }

                string host; int port;
                if (TryParseAddress(field.text, out host, out port))
                {
                    button.enabled = true;
                }
            }
            catch (Exception e)
            {
                // The button stays greyed for typed addresses, which reads as a broken box; the log says
                // which call failed so it is not just that.
                if (_changeWarned) { return; }
                _changeWarned = true;
                DriftwoodConnectPlugin.Log.LogWarning("MenuJoin: the Join button cannot follow the lobby box (" + e.Message + "). Typed addresses may leave it greyed out.");
            }
        }

        // Returns false when the box held an address this mod took over, or when the connect could not
        // be started; for anything else it returns true with nothing touched, so every normal join is
        // exactly the vanilla one.
        private static bool JoinPrefix(ButtonManager __instance)
        {
            bool took = false;
            try
            {
                TMP_InputField field = _fLobbyIdInputField.GetValue(__instance) as TMP_InputField;
                if (field == null) { return true; }

                string text = (field.text ?? "").Trim();
                if (text.Length == 0) { return true; }

                ulong id;
                // Anything that parses as a whole number stays a vanilla lobby search, even if it
                // could also be read as an address. Digits-only input therefore never reaches the
                // address path.
                if (ulong.TryParse(text, out id)) { return true; } // a genuine lobby search, vanilla from here

                string host; int port;
                if (!TryParseAddress(text, out host, out port)) { return true; }
                // A port of zero from the parser means none was typed, and the default 22003 is
                // used. For example, "host" gives host:22003.
                if (port == 0) { port = 22003; }

                // If the connect patch did not take, nothing here can dial the address, so the vanilla
                // branch is left to handle the button.
                if (!ConnectPatch.Applied)
                {
                    DriftwoodConnectPlugin.Log.LogError("MenuJoin: address typed but the join patch is not in place; not dialling.");
                    return true;
                }

                ConnectionManager cm = ConnectionManager.Instance;
                if (cm == null)
                {
                    // No connection manager to hand the join to, so the failure is shown instead.
                    DriftwoodConnectPlugin.Log.LogError("MenuJoin: ConnectionManager.Instance is null; cannot join from the menu.");
                    JoinStatus.Fail("Could not start the connection.");
                    return false;
                }

                // The address is stored before JoinOfflineLobby runs, so the connect path can take
                // it through TryTakePending during that call.
                _pendingHost = host;
                _pendingPort = port;
                took = true;

                DriftwoodConnectPlugin.Log.LogInfo("MenuJoin: joining " + LabelFor(host, port) + " typed in the Join Game menu.");
                JoinStatus.Set("Connecting to " + LabelFor(host, port));
                JoinStatus.Watch();
                // Keeps the client running while its window is not focused, so the join carries on.
                Application.runInBackground = true;
                cm.JoinOfflineLobby();
                return false;
            }
            catch (Exception e)
            {
                // Clear whatever this call stored; the vanilla branch runs only if no address was taken yet.
                DriftwoodConnectPlugin.Log.LogError("MenuJoin: join from the menu failed (" + e + ").");
                _pendingHost = null;
                _pendingPort = 0;
                // Once an address was taken, returning false keeps the vanilla branch from also
                // trying the text as a lobby ID.
                return !took;
            }
        }

        // Display form of an address, as AddressParser writes it.
        internal static string LabelFor(string host, int port) { return AddressParser.LabelFor(host, port); }

        // The address parse, as AddressParser does it.
        internal static bool TryParseAddress(string text, out string host, out int port)
        {
            return AddressParser.TryParse(text, out host, out port);
        }
    }
}
