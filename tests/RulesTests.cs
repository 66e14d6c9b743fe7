/*
 * Pins the pure rules behind joining. AddressParser.TryParse decides whether a typed line is a
 * host with an optional port. ClaimRules derives the status port, limits claims to a range of
 * Steam IDs, builds a JSON body with a cleaned and escaped name, wraps it in a raw HTTP request,
 * hex-encodes the ticket, and reads the server's status line and verdict.
 */
using System.Text;
using Xunit;

namespace Driftwood.Connect.Tests
{
    public class AddressParserTests
    {
        /// <summary>
        /// IPv6 needs brackets, which are stripped from the host. A missing port comes back as 0,
        /// and surrounding spaces are trimmed.
        /// </summary>
        [Theory]
        [InlineData("[::1]:7777", "::1", 7777)]
        [InlineData("[fe80::1]", "fe80::1", 0)]
        [InlineData(" play.example.net ", "play.example.net", 0)]
        [InlineData("192.168.1.20:22003", "192.168.1.20", 22003)]
        public void TakesAnAddress(string text, string host, int port)
        {
            Assert.True(AddressParser.TryParse(text, out var gotHost, out var gotPort));
            Assert.Equal((host, port), (gotHost, gotPort));
        }

        /// <summary>
        /// Every refusal leaves host null and port 0, whatever part of the text went wrong.
        /// </summary>
        [Theory]
        [InlineData("123456")]              // digits only: a lobby ID
        [InlineData("my host:7777")]        // inner space
        [InlineData("fe80::1")]             // IPv6 without brackets
        [InlineData("[::1]:")]
        [InlineData("[example]")]
        [InlineData("host:0")]
        [InlineData("host:65536")]
        [InlineData("host:+80")]            // a sign
        [InlineData(".host")]
        [InlineData("-host:7777")]
        [InlineData(":7777")]
        [InlineData("1234:80")]             // a dotless number cannot resolve
        public void RefusesWhatIsNotAnAddress(string text)
        {
            Assert.False(AddressParser.TryParse(text, out var host, out var port));
            Assert.Null(host);
            Assert.Equal(0, port);
        }

        [Fact]
        public void RefusesALineTooLong()
        {
            // 260 characters is the longest accepted line; 261 is refused.
            Assert.True(AddressParser.TryParse(new string('a', 260), out _, out _));
            Assert.False(AddressParser.TryParse(new string('a', 261), out _, out _));
        }
    }

    public class ClaimRulesTests
    {
        private const ulong Steam = 76561198000000042UL;

        [Fact]
        public void StatusPortIsTheNextPortInRange()
        {
            // The status port is the game port plus one. 0 means none, both for 65535, whose next
            // port is out of range, and for a game port that is not valid.
            Assert.Equal(7778, ClaimRules.StatusPortFor(7777));
            Assert.Equal(65535, ClaimRules.StatusPortFor(65534));
            Assert.Equal(0, ClaimRules.StatusPortFor(65535));
            Assert.Equal(0, ClaimRules.StatusPortFor(0));
            Assert.Equal(0, ClaimRules.StatusPortFor(-1));
        }

        [Fact]
        public void OnlyPlayerAccountsAreClaimable()
        {
            // The claimable range is inclusive at both ends.
            Assert.True(ClaimRules.IsClaimableSteamId(ClaimRules.FirstRealSteamId));
            Assert.True(ClaimRules.IsClaimableSteamId(ClaimRules.LastRealSteamId));
            Assert.False(ClaimRules.IsClaimableSteamId(ClaimRules.FirstRealSteamId - 1));
            Assert.False(ClaimRules.IsClaimableSteamId(ClaimRules.LastRealSteamId + 1));
            Assert.False(ClaimRules.IsClaimableSteamId(0));
        }

        [Fact]
        public void BodyCarriesIdsAsStringsAndLeavesOutWhatIsMissing()
        {
            var ticket = new string('a', 32);
            // IDs are written as JSON strings, and a 32-character lower-hex ticket is included.
            Assert.Equal("{\"clientId\":\"3\",\"steamId\":\"76561198000000042\",\"name\":\"Wren\",\"ticket\":\"" + ticket + "\"}",
                         ClaimRules.BuildBody(3, Steam, "Wren", ticket));
            // A name of only spaces and control characters cleans to nothing and is left out. So
            // is the ticket ABCD, which fails IsSendableTicket because it is upper case and too
            // short. A null name with no ticket gives the same two-field body.
            Assert.Equal("{\"clientId\":\"3\",\"steamId\":\"76561198000000042\"}", ClaimRules.BuildBody(3, Steam, " \u0001\t ", "ABCD"));
            Assert.Equal("{\"clientId\":\"3\",\"steamId\":\"76561198000000042\"}", ClaimRules.BuildBody(3, Steam, null));
        }

        [Fact]
        public void NamesAreCleanedAndEscaped()
        {
            Assert.Equal("A\"B\u2028\\C", ClaimRules.CleanName("\u0007 A\"B\u2028\\C "));
            Assert.Equal("A\\\"B\\\\C\\u2028\\u001f", ClaimRules.EscapeJson("A\"B\\C\u2028\u001f"));
            // Names are cut to 64 characters before trimming. So x followed by 70 spaces and y
            // becomes x plus 63 spaces, which trims to x.
            Assert.Equal(new string('x', 64), ClaimRules.CleanName(new string('x', 70)));
            Assert.Equal("x", ClaimRules.CleanName("x" + new string(' ', 70) + "y"));
        }

        [Fact]
        public void RequestCountsUtf8BytesAndBracketsIPv6()
        {
            // É takes two UTF-8 bytes, so Content-Length is one more than the character count.
            var body = ClaimRules.BuildBody(1, Steam, "Élan");
            var request = ClaimRules.BuildRequest("::1", 7778, body);
            Assert.StartsWith("POST /api/v1/identity HTTP/1.1\r\nHost: [::1]:7778\r\n", request);
            Assert.Contains("\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n", request);
            Assert.Equal(body.Length + 1, Encoding.UTF8.GetByteCount(body));
            Assert.EndsWith("\r\n\r\n" + body, request);
            // IPv4 hosts go into the Host header without brackets.
            Assert.Contains("Host: 10.0.0.5:7778\r\n", ClaimRules.BuildRequest("10.0.0.5", 7778, body));
        }

        [Fact]
        public void TicketsAreLowerHexOfASendableSize()
        {
            // ToHex encodes the first count bytes. It gives null when there are fewer bytes than
            // count, or when count is 0.
            Assert.Equal("3f00ab", ClaimRules.ToHex(new byte[] { 0x3f, 0x00, 0xab, 0x11 }, 3));
            Assert.Null(ClaimRules.ToHex(new byte[2], 3));
            Assert.Null(ClaimRules.ToHex(new byte[2], 0));
            // A sendable ticket is lower-case hex of even length from 32 to 3000. 30 is too short,
            // 3002 too long, 33 is odd, and upper case is refused.
            Assert.True(ClaimRules.IsSendableTicket(new string('f', 32)));
            Assert.True(ClaimRules.IsSendableTicket(new string('0', 3000)));
            Assert.False(ClaimRules.IsSendableTicket(new string('f', 30)));
            Assert.False(ClaimRules.IsSendableTicket(new string('0', 3002)));
            Assert.False(ClaimRules.IsSendableTicket(new string('f', 33)));
            Assert.False(ClaimRules.IsSendableTicket(new string('F', 32)));
            Assert.False(ClaimRules.IsSendableTicket(null));
        }

        [Fact]
        public void OnlyA200SaysTheClaimArrived()
        {
            // Only HTTP/1.x with status 200 counts. Other 2xx codes and HTTP/2 do not.
            Assert.True(ClaimRules.IsOkStatusLine("HTTP/1.1 200 OK"));
            Assert.True(ClaimRules.IsOkStatusLine("HTTP/1.0 200"));
            Assert.False(ClaimRules.IsOkStatusLine("HTTP/1.1 204 No Content"));
            Assert.False(ClaimRules.IsOkStatusLine("HTTP/2 200"));
            Assert.False(ClaimRules.IsOkStatusLine(""));
        }

        [Fact]
        public void VerdictIsReadWordForWord()
        {
            // The claim field is found anywhere in the text, headers included, and a space after
            // the colon is allowed. The value is matched case-sensitively, and anything else reads
            // as Unknown.
            Assert.Equal(ClaimAnswer.Accepted, ClaimRules.ReadAnswer("Content-Type: x\r\n\r\n{\"claim\":\"accepted\"}"));
            Assert.Equal(ClaimAnswer.Refused, ClaimRules.ReadAnswer("{\"claim\": \"refused\",\"why\":\"banned\"}"));
            Assert.Equal(ClaimAnswer.Unknown, ClaimRules.ReadAnswer("{\"claim\":\"Accepted\"}"));
            Assert.Equal(ClaimAnswer.Unknown, ClaimRules.ReadAnswer("{\"status\":\"accepted\"}"));
            Assert.Equal(ClaimAnswer.Unknown, ClaimRules.ReadAnswer(""));
        }
    }
}
