// Stand-in for FishNet, the game's netcode (not rebuilt): a client side only. UnityTransport's
// StartConnection(false) sends one datagram to the address and port; any answer (the server's id for
// the connection) means Started, a refusal or no answer within 3 s means Stopped. ClientManager raises
// the state on the main thread.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager { get; internal set; }
        public static ClientManager ClientManager => NetworkManager == null ? null : NetworkManager.ClientManager;
    }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        public NetworkConnection(int clientId) { ClientId = clientId; }
        public int ClientId { get; }
    }
}

namespace FishNet.Object
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkConnection Owner { get; internal set; }
    }
}

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        private void Awake() { InstanceFinder.NetworkManager = this; }

        // This stand-in only ever joins; it never hosts.
        public bool IsServerStarted => false;
        public ClientManager ClientManager => GetComponent<ClientManager>();
    }
}

namespace FishNet.Managing.Client
{
    public class ClientManager : MonoBehaviour
    {
        public event Action<ClientConnectionStateArgs> OnClientConnectionState;

        // The local connection, once Started.
        public NetworkConnection Connection { get; private set; }

        internal void RaiseState(LocalConnectionState state, int clientId)
        {
            if (state == LocalConnectionState.Started) Connection = new NetworkConnection(clientId);
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(state));
        }
    }
}

namespace FishNet.Transporting
{
    public enum LocalConnectionState { Stopped, Starting, Started, Stopping }

    public struct ClientConnectionStateArgs
    {
        public ClientConnectionStateArgs(LocalConnectionState state) { ConnectionState = state; }
        public LocalConnectionState ConnectionState;
    }

    public abstract class Transport : MonoBehaviour
    {
        public abstract void SetClientAddress(string address);
        public abstract void SetPort(ushort port);
        public abstract ushort GetPort();
        public abstract bool StartConnection(bool server);
    }
}

namespace FishNet.Transporting.Multipass
{
    // Holds the client's transports (the components beside it) and the one selected for the client.
    public class Multipass : MonoBehaviour
    {
        public Transport ClientTransport { get; private set; }
        public void SetClientTransport<T>() where T : Transport { ClientTransport = GetComponent<T>(); }
    }
}

namespace FishNet.Transporting.UTP
{
    public class UnityTransport : Transport
    {
        private const int AnswerWaitMs = 3000;
        private string _address = "localhost";
        private ushort _port = 7777;
        private int _reached = -1;   // a LocalConnectionState from the dialling thread, -1 when none
        private int _clientId;

        public override void SetClientAddress(string address) { _address = address; }
        public override void SetPort(ushort port) { _port = port; }
        public override ushort GetPort() { return _port; }

        public override bool StartConnection(bool server)
        {
            string address = _address;
            int port = _port;
            new Thread(() => Dial(address, port)) { IsBackground = true }.Start();
            return true;
        }

        private void Dial(string address, int port)
        {
            var state = LocalConnectionState.Stopped;
            try
            {
                using (var udp = new UdpClient(AddressFamily.InterNetworkV6))
                {
                    udp.Client.DualMode = true;   // dials IPv4 and IPv6 addresses alike
                    udp.Client.ReceiveTimeout = AnswerWaitMs;
                    udp.Connect(address, port);
                    udp.Send(Encoding.ASCII.GetBytes("join"), 4);
                    IPEndPoint from = null;
                    int.TryParse(Encoding.ASCII.GetString(udp.Receive(ref from)), out _clientId);
                    state = LocalConnectionState.Started;
                }
            }
            catch (SocketException) { }
            Volatile.Write(ref _reached, (int)state);
        }

        private void Update()
        {
            int reached = Interlocked.Exchange(ref _reached, -1);
            if (reached >= 0 && InstanceFinder.ClientManager != null)
                InstanceFinder.ClientManager.RaiseState((LocalConnectionState)reached, _clientId);
        }
    }
}
