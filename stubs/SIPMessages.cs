// Stand-in for the SIPSorcery package (not served by any registry here): only the members that
// Softphone's SipManager calls, written from those callers.
using System;
using System.Linq;
using System.Net;
using System.Text;

namespace SIPSorcery.SIP
{
    /// <summary>
    /// UNKNOWN stands for any method not named here; the message keeps its text.
    /// </summary>
    public enum SIPMethodsEnum
    {
        UNKNOWN,
        REGISTER,
        INVITE,
        ACK,
        BYE,
        CANCEL,
        OPTIONS,
        NOTIFY
    }

    public enum SIPResponseStatusCodesEnum
    {
        Trying = 100,
        Ringing = 180,
        Ok = 200,
        BusyHere = 486,
        RequestTerminated = 487
    }

    public static class CallProperties
    {
        public static string CreateNewCallId() => Guid.NewGuid().ToString("N");

        internal static string CreateNewTag() => Guid.NewGuid().ToString("N")[..10];
    }

    internal static class SIPMessageText
    {
        /// <summary>
        /// Splits a message into its start line, header block and body; the body is cut to the
        /// Content-Length the headers give.
        /// </summary>
        internal static (string startLine, SIPHeader header, string? body) Parse(string message)
        {
            var text = message.TrimStart('\r', '\n');
            var crlfEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var lfEnd = text.IndexOf("\n\n", StringComparison.Ordinal);
            var useLf = crlfEnd < 0 || (lfEnd >= 0 && lfEnd < crlfEnd);
            var headerEnd = useLf ? lfEnd : crlfEnd;
            var headText = headerEnd < 0 ? text : text[..headerEnd];
            var bodyText = headerEnd < 0 ? string.Empty : text[(headerEnd + (useLf ? 2 : 4))..];

            var lines = headText.Replace("\r\n", "\n").Split('\n').ToList();
            // Folded lines (starting with a space or tab) continue the previous header.
            for (int i = lines.Count - 1; i > 1; i--)
            {
                if (lines[i].Length > 0 && (lines[i][0] == ' ' || lines[i][0] == '\t'))
                {
                    lines[i - 1] += " " + lines[i].Trim();
                    lines.RemoveAt(i);
                }
            }

            var header = SIPHeader.Parse(lines.Skip(1).Where(l => l.Trim().Length > 0));
            var bodyBytes = Encoding.UTF8.GetBytes(bodyText);
            var length = Math.Min(header.ContentLength > 0 ? header.ContentLength : 0, bodyBytes.Length);
            var body = length > 0 ? Encoding.UTF8.GetString(bodyBytes, 0, length) : null;
            return (lines[0].Trim(), header, body);
        }

        internal static string Write(string startLine, SIPHeader header, string? body)
        {
            var text = new StringBuilder(startLine).Append("\r\n");
            header.Write(text, body);
            return text.Append(body).ToString();
        }
    }

    public class SIPRequest
    {
        private readonly string _methodName;

        public SIPMethodsEnum Method { get; }
        public SIPURI URI { get; }
        public SIPHeader Header { get; set; }
        public string? Body { get; set; }

        private SIPRequest(string methodName, SIPURI uri, SIPHeader header)
        {
            _methodName = methodName;
            Method = ParseMethod(methodName);
            URI = uri;
            Header = header;
        }

        internal static SIPMethodsEnum ParseMethod(string method) =>
            Enum.TryParse<SIPMethodsEnum>(method, false, out var parsed) ? parsed : SIPMethodsEnum.UNKNOWN;

        /// <summary>
        /// New request with one Via (fresh branch, rport so that the answer comes back to the
        /// address it was sent from), a fresh Call-ID, CSeq 1 and a From tag when the From has none.
        /// </summary>
        public static SIPRequest GetRequest(SIPMethodsEnum method, SIPURI uri, SIPToHeader to, SIPFromHeader from)
        {
            from.FromTag ??= CallProperties.CreateNewTag();
            var header = new SIPHeader
            {
                From = from,
                To = to,
                CallId = CallProperties.CreateNewCallId(),
                CSeq = 1,
                CSeqMethod = method,
                MaxForwards = 70
            };
            header.Vias.Add($"SIP/2.0/UDP {Dns.GetHostName()};rport;branch=z9hG4bK{Guid.NewGuid():N}");
            return new SIPRequest(method.ToString(), uri, header);
        }

        public static SIPRequest ParseSIPRequest(string message)
        {
            var (startLine, header, body) = SIPMessageText.Parse(message);
            var parts = startLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3 || !parts[2].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException($"Línea de petición SIP no válida: {startLine}");
            }

            return new SIPRequest(parts[0], SIPURI.ParseSIPURI(parts[1]), header) { Body = body };
        }

        public override string ToString() => SIPMessageText.Write($"{_methodName} {URI} SIP/2.0", Header, Body);
    }

    public class SIPResponse
    {
        public int StatusCode { get; }
        public string ReasonPhrase { get; }
        public SIPHeader Header { get; set; }
        public string? Body { get; set; }

        private SIPResponse(int statusCode, string reasonPhrase, SIPHeader header)
        {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            Header = header;
        }

        /// <summary>
        /// Response to a request: its Vias, From, To, Call-ID and CSeq, and a fresh To tag on every
        /// response but 100 when the request's To has none.
        /// </summary>
        public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reasonPhrase)
        {
            var header = request.Header.CopyForResponse();
            if (status != SIPResponseStatusCodesEnum.Trying && header.To != null)
            {
                header.To.ToTag ??= CallProperties.CreateNewTag();
            }

            return new SIPResponse((int)status, reasonPhrase ?? DefaultReasonPhrase(status), header);
        }

        private static string DefaultReasonPhrase(SIPResponseStatusCodesEnum status) => status switch
        {
            SIPResponseStatusCodesEnum.Ok => "OK",
            SIPResponseStatusCodesEnum.BusyHere => "Busy Here",
            SIPResponseStatusCodesEnum.RequestTerminated => "Request Terminated",
            _ => status.ToString()
        };

        public static SIPResponse ParseSIPResponse(string message)
        {
            var (startLine, header, body) = SIPMessageText.Parse(message);
            var parts = startLine.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || !parts[0].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase) ||
                !int.TryParse(parts[1], out var statusCode))
            {
                throw new FormatException($"Línea de estado SIP no válida: {startLine}");
            }

            return new SIPResponse(statusCode, parts.Length > 2 ? parts[2] : string.Empty, header) { Body = body };
        }

        public override string ToString() => SIPMessageText.Write($"SIP/2.0 {StatusCode} {ReasonPhrase}", Header, Body);
    }
}
