// Stand-in for the SIPSorcery package (not served by any registry here): only the members that
// Softphone's SipManager calls, written from those callers.
using System;

namespace SIPSorcery.SIP
{
    public enum SIPSchemesEnum
    {
        /// <summary>
        /// Only sip is defined, so ParseSIPURI rejects a sips: URI with a FormatException;
        /// SIPSorcery's enum also has sips.
        /// </summary>
        sip
    }

    /// <summary>
    /// URI SIP: scheme:user@host[:port][;params]. Host keeps the port as written.
    /// </summary>
    public class SIPURI
    {
        public SIPSchemesEnum Scheme { get; }
        public string? User { get; }
        public string Host { get; }
        /// <summary>
        /// A raw string here, whereas SIPSorcery's SIPURI gives its parameters as a SIPParameters
        /// collection.
        /// </summary>
        public string? Parameters { get; }

        public SIPURI(string? user, string host, string? paramsString, SIPSchemesEnum scheme)
        {
            User = string.IsNullOrEmpty(user) ? null : user;
            Host = host;
            Parameters = string.IsNullOrEmpty(paramsString) ? null : paramsString.TrimStart(';');
            Scheme = scheme;
        }

        public static SIPURI ParseSIPURI(string uri)
        {
            var text = uri.Trim();
            var colon = text.IndexOf(':');
            if (colon <= 0 || !Enum.TryParse<SIPSchemesEnum>(text[..colon], true, out var scheme))
            {
                throw new FormatException($"URI SIP no válido: {uri}");
            }

            text = text[(colon + 1)..];
            string? user = null;
            var at = text.IndexOf('@');
            if (at >= 0)
            {
                user = text[..at];
                text = text[(at + 1)..];
            }

            var semicolon = text.IndexOf(';');
            var host = semicolon < 0 ? text : text[..semicolon];
            if (host.Length == 0)
            {
                throw new FormatException($"URI SIP sin host: {uri}");
            }

            return new SIPURI(user, host, semicolon < 0 ? null : text[(semicolon + 1)..], scheme);
        }

        public override string ToString()
        {
            var user = User != null ? User + "@" : string.Empty;
            var parameters = Parameters != null ? ";" + Parameters : string.Empty;
            return $"{Scheme}:{user}{Host}{parameters}";
        }
    }
}
