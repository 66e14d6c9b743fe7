// Stand-in for the game's server (not rebuilt), on IPv4 and IPv6. Answers each datagram on the game port
// with the id of that client's connection, and serves the status port, game port + 1:
// POST /api/v1/identity prints the claim it got and answers {"claim":"accepted"}; any other request gets
// a 404.
// Usage: dotnet run --project stubs/GameServer -- [game port, 7777 when left out]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

int gamePort = args.Length > 0 ? int.Parse(args[0]) : 7777;
// Both ports answer on IPv4 and IPv6 alike, each through one dual-mode socket.
var game = new UdpClient(AddressFamily.InterNetworkV6);
game.Client.DualMode = true;
game.Client.Bind(new IPEndPoint(IPAddress.IPv6Any, gamePort));
var status = TcpListener.Create(gamePort + 1);
status.Start();
new Thread(ServeStatus) { IsBackground = true }.Start();
Console.WriteLine($"Game server: game port {gamePort}, status port {gamePort + 1}.");

var clients = new Dictionary<IPEndPoint, int>();
while (true)
{
    IPEndPoint from = null;
    try { game.Receive(ref from); }
    catch (SocketException) { continue; }
    if (!clients.TryGetValue(from, out int id))
    {
        clients[from] = id = clients.Count + 1;
        Console.WriteLine($"Client {id} joined from {from}.");
    }
    var answer = Encoding.ASCII.GetBytes(id.ToString());
    game.Send(answer, answer.Length, from);
}

void ServeStatus()
{
    while (true)
    {
        using var connection = status.AcceptTcpClient();
        try
        {
            connection.ReceiveTimeout = 5000;
            var stream = connection.GetStream();
            string request = ReadLine(stream), header;
            int length = 0;
            while ((header = ReadLine(stream)).Length > 0)
                if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(header.Substring(15).Trim());
            var body = new byte[length];
            for (int got = 0, n; got < length; got += n)
                if ((n = stream.Read(body, got, length - got)) <= 0) throw new EndOfStreamException("the body ended early");
            string answer = "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
            if (request.StartsWith("POST /api/v1/identity "))
            {
                var claim = JsonDocument.Parse(body).RootElement;
                string Field(string name) => claim.TryGetProperty(name, out var value) ? value.GetString() : null;
                Console.WriteLine($"Claim: connection {Field("clientId")} is Steam ID {Field("steamId")}, name {Field("name") ?? "(none)"}, "
                                  + (Field("ticket") != null ? "with a ticket." : "without a ticket."));
                answer = "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 20\r\nConnection: close\r\n\r\n{\"claim\":\"accepted\"}";
            }
            stream.Write(Encoding.UTF8.GetBytes(answer));
        }
        catch (Exception x) when (x is IOException || x is JsonException || x is FormatException || x is InvalidOperationException)
        {
            Console.WriteLine("Status port: a request could not be read (" + x.Message + ").");
        }
    }
}

static string ReadLine(NetworkStream stream)
{
    var line = new StringBuilder();
    for (int b; (b = stream.ReadByte()) >= 0 && b != '\n';)
        if (b != '\r') line.Append((char)b);
    return line.ToString();
}
