// Stand-in for Steamworks.NET and the Steam client, a sign-in service (not rebuilt). Signed in as the
// account that STEAM_STUB_ID (a Steam64 ID) and STEAM_STUB_NAME (its persona name) name; with
// STEAM_STUB_ID unset, Steam is not running and its calls throw. A web-API ticket's answer reaches the
// registered callbacks on a later SteamAPI.RunCallbacks.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public enum EResult { k_EResultOK = 1, k_EResultFail = 2 }

    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
    }

    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0);
        public uint m_HAuthTicket;
        public HAuthTicket(uint value) { m_HAuthTicket = value; }
        public bool Equals(HAuthTicket other) => m_HAuthTicket == other.m_HAuthTicket;
        public override bool Equals(object other) => other is HAuthTicket t && Equals(t);
        public override int GetHashCode() => (int)m_HAuthTicket;
        public static bool operator ==(HAuthTicket a, HAuthTicket b) => a.Equals(b);
        public static bool operator !=(HAuthTicket a, HAuthTicket b) => !a.Equals(b);
    }

    public struct GetTicketForWebApiResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
        public int m_cubTicket;
        public byte[] m_rgubTicket;
    }

    public static class SteamAPI
    {
        internal static readonly Queue<Action> Pending = new Queue<Action>();

        // Delivers the answers that were waiting when this call began.
        public static void RunCallbacks()
        {
            for (int n = Pending.Count; n > 0; n--) Pending.Dequeue()();
        }

        internal static string SignedIn(string setting)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STEAM_STUB_ID")))
                throw new InvalidOperationException("Steam is not running");
            return Environment.GetEnvironmentVariable(setting) ?? "";
        }
    }

    public static class SteamUser
    {
        private static readonly HashSet<HAuthTicket> Live = new HashSet<HAuthTicket>();
        private static uint _lastTicket;

        public static CSteamID GetSteamID() { return new CSteamID(ulong.Parse(SteamAPI.SignedIn("STEAM_STUB_ID"))); }

        public static HAuthTicket GetAuthTicketForWebApi(string identity)
        {
            SteamAPI.SignedIn("STEAM_STUB_ID");
            var handle = new HAuthTicket(++_lastTicket);
            // The ticket is random bytes, unlike a Steam ticket, which a Web API server can check
            // with Steam.
            var ticket = new byte[240];
            Random.Shared.NextBytes(ticket);
            Live.Add(handle);
            SteamAPI.Pending.Enqueue(() =>
            {
                if (Live.Contains(handle))
                    Callback<GetTicketForWebApiResponse_t>.Dispatch(new GetTicketForWebApiResponse_t
                        { m_hAuthTicket = handle, m_eResult = EResult.k_EResultOK, m_cubTicket = ticket.Length, m_rgubTicket = ticket });
            });
            return handle;
        }

        public static void CancelAuthTicket(HAuthTicket handle) { Live.Remove(handle); }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() { return SteamAPI.SignedIn("STEAM_STUB_NAME"); }
    }

    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> Registered = new List<Callback<T>>();
        private readonly DispatchDelegate _func;

        private Callback(DispatchDelegate func) { _func = func; }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T>(func);
            Registered.Add(callback);
            return callback;
        }

        public void Unregister() { Registered.Remove(this); }

        internal static void Dispatch(T value)
        {
            foreach (var callback in Registered.ToArray()) callback._func(value);
        }
    }
}
