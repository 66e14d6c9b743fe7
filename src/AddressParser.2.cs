using System;
using System.Globalization;

namespace Driftwood.Connect
{
    // The pure half of the address box: what it accepts and what "host:port" it builds from
    // it. Kept away from Unity and from FishNet on purpose, so a test run on any machine
    // should be able to load this file and exercise it directly.
    //
    // What stays out on purpose: schemes ("tcp://..."), anything after the port, bare
    // numbers such as Steam-style ids, and unbracketed IPv6 literals.
    internal static class AddressParser
    {
        // TryParse("127.0.0.1", out host, out port): host null and port 0 when nothing usable
        // was typed, port 0 when only a host was typed. Never gives back a partial result.
        internal static bool TryParse(string text, out string host, out int port)
        {
            host = null;
            port = 0;
            if (string.IsNullOrEmpty(text)) return false;

            text = text.Trim();
            // Anything longer than 260 characters after trimming is refused outright.
            if (text.Length == 0 || text.Length > 260) return false;

            // A bare number has no sensible meaning here.
            bool digitsOnly = true;
            foreach (char c in text)
            {
                // Trim already removed the outer whitespace, so whitespace found here is inside
                // the text and rejects it.
                if (char.IsWhiteSpace(c)) return false;
                if (c < '0' || c > '9') digitsOnly = false;
            }
            if (digitsOnly) return false;

            string hostText;
            string portText = null;

            if (text[0] == '[')
            {
                // The bracketed IPv6 literal form: "[::1]:7777" or just "[::1]".
                int close = text.IndexOf(']');
                // A close of -1 means there is no bracket, and 1 means "[]" with nothing inside.
                // Both are refused.
                if (close <= 1) return false;
                hostText = text.Substring(1, close - 1);
                // The bracketed part must hold a colon, so "[example]" is not taken as an IPv6
                // host.
                if (hostText.IndexOf(':') < 0) return false;

                string rest = text.Substring(close + 1);
                if (rest.Length > 0)
                {
                    // Only ":port" may follow the bracket. "[::1]x" and a bare "[::1]:" both fail.
                    if (rest[0] != ':' || rest.Length < 2) return false;
                    portText = rest.Substring(1);
                }
            }
            else
            {
                int colon = text.LastIndexOf(':');
                if (colon >= 0 && text.IndexOf(':') != colon) return false; // an IPv6 colon needs the brackets

                // "host:" leaves an empty portText, which the port check below refuses.
                hostText = colon < 0 ? text : text.Substring(0, colon);
                if (colon >= 0) portText = text.Substring(colon + 1);

                if (hostText.Length == 0 || hostText[0] == '.' || hostText[0] == '-') return false;

                bool hasLetterOrDot = false;
                foreach (char c in hostText)
                {
                    bool plain = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '-';
                    if (!plain) return false;
                    if (c == '.' || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) hasLetterOrDot = true;
                }
                // A numeric host without dots and letters is not accepted.
                if (!hasLetterOrDot) return false;
            }

            if (portText != null)
            {
                // NumberStyles.None allows no sign, spaces or separators, so "+80" and "7,777"
                // fail. Overflow also fails.
                if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out int value)) return false;
                if (value < 1 || value > 65535) return false;
                port = value;
            }

            host = hostText;
            return true;
        }

        // What to show for a successful resolve: the host, with the port when there is one.
        internal static string LabelFor(string host, int port)
        {
            // Port 0 means none was typed, e.g. ("example.net", 0) gives "example.net".
            return port > 0 ? host + ":" + port.ToString() : host;
        }
    }
}
