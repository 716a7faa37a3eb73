// Stand-in for the SIPSorcery package (not served by any registry here): only the members that
// Softphone's SipManager calls, written from those callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SIPSorcery.SIP
{
    /// <summary>
    /// name-addr: ["Nombre"] &lt;uri&gt;[;params], or a bare uri whose ;params belong to the header.
    /// </summary>
    public class SIPUserField
    {
        public string? Name { get; }
        public SIPURI URI { get; }
        /// <summary>
        /// Parameters is one raw string here, with its leading semicolon dropped, while
        /// SIPSorcery's SIPUserField gives them as a SIPParameters collection.
        /// </summary>
        public string? Parameters { get; }

        public SIPUserField(string? name, SIPURI uri, string? paramsString)
        {
            Name = string.IsNullOrWhiteSpace(name) ? null : name;
            URI = uri;
            Parameters = string.IsNullOrWhiteSpace(paramsString) ? null : paramsString.Trim().TrimStart(';');
        }

        internal static SIPUserField Parse(string value)
        {
            var text = value.Trim();
            var open = text.IndexOf('<');
            if (open < 0)
            {
                var semicolon = text.IndexOf(';');
                return semicolon < 0
                    ? new SIPUserField(null, SIPURI.ParseSIPURI(text), null)
                    : new SIPUserField(null, SIPURI.ParseSIPURI(text[..semicolon]), text[semicolon..]);
            }

            var close = text.IndexOf('>', open);
            if (close < 0)
            {
                throw new FormatException($"Falta '>' en: {value}");
            }

            var name = text[..open].Trim().Trim('"');
            return new SIPUserField(name, SIPURI.ParseSIPURI(text[(open + 1)..close]), text[(close + 1)..]);
        }

        internal string? GetParameter(string parameterName)
        {
            foreach (var parameter in (Parameters ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = parameter.Split('=', 2);
                if (pair[0].Trim().Equals(parameterName, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Length > 1 ? pair[1].Trim() : string.Empty;
                }
            }

            return null;
        }

        internal string? ParametersWithoutTag() => string.Join(";", (Parameters ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.Split('=', 2)[0].Trim().Equals("tag", StringComparison.OrdinalIgnoreCase)));

        internal string ToString(string? tag)
        {
            var text = new StringBuilder();
            if (Name != null)
            {
                text.Append('"').Append(Name).Append("\" ");
            }

            text.Append('<').Append(URI).Append('>');
            if (Parameters != null)
            {
                text.Append(';').Append(Parameters);
            }

            if (!string.IsNullOrEmpty(tag))
            {
                text.Append(";tag=").Append(tag);
            }

            return text.ToString();
        }

        public override string ToString() => ToString(null);
    }

    /// <summary>
    /// From and To: a name-addr whose tag is kept apart from its other parameters.
    /// </summary>
    public abstract class SIPTaggedHeader
    {
        private readonly string? _parameters;

        private protected string? Name { get; set; }
        private protected SIPURI URI { get; set; }
        private protected string? Tag { get; set; }

        private protected SIPTaggedHeader(string? name, SIPURI uri, string? tag, string? parameters)
        {
            Name = string.IsNullOrWhiteSpace(name) ? null : name;
            URI = uri;
            Tag = string.IsNullOrEmpty(tag) ? null : tag;
            _parameters = parameters;
        }

        private protected static T Parse<T>(string value, Func<string?, SIPURI, string?, string?, T> create)
        {
            var field = SIPUserField.Parse(value);
            return create(field.Name, field.URI, field.GetParameter("tag"), field.ParametersWithoutTag());
        }

        public override string ToString() => new SIPUserField(Name, URI, _parameters).ToString(Tag);
    }

    public class SIPFromHeader : SIPTaggedHeader
    {
        public SIPFromHeader(string? fromName, SIPURI fromURI, string? fromTag)
            : base(fromName, fromURI, fromTag, null)
        {
        }

        private SIPFromHeader(string? name, SIPURI uri, string? tag, string? parameters)
            : base(name, uri, tag, parameters)
        {
        }

        public string? FromName { get => Name; set => Name = value; }
        public SIPURI FromURI { get => URI; set => URI = value; }
        public string? FromTag { get => Tag; set => Tag = value; }

        internal static SIPFromHeader Parse(string value) =>
            Parse(value, (name, uri, tag, parameters) => new SIPFromHeader(name, uri, tag, parameters));
    }

    public class SIPToHeader : SIPTaggedHeader
    {
        public SIPToHeader(string? toName, SIPURI toURI, string? toTag)
            : base(toName, toURI, toTag, null)
        {
        }

        private SIPToHeader(string? name, SIPURI uri, string? tag, string? parameters)
            : base(name, uri, tag, parameters)
        {
        }

        public string? ToName { get => Name; set => Name = value; }
        public SIPURI ToURI { get => URI; set => URI = value; }
        public string? ToTag { get => Tag; set => Tag = value; }

        internal static SIPToHeader Parse(string value) =>
            Parse(value, (name, uri, tag, parameters) => new SIPToHeader(name, uri, tag, parameters));
    }

    public class SIPContactHeader
    {
        private readonly SIPUserField _field;

        public SIPURI ContactURI => _field.URI;

        /// <summary>
        /// Value of the ;expires= parameter, or -1 when the contact has none.
        /// </summary>
        public int Expires => int.TryParse(_field.GetParameter("expires"), out var expires) ? expires : -1;

        public SIPContactHeader(SIPUserField contact)
        {
            _field = contact;
        }

        internal static IEnumerable<SIPContactHeader> Parse(string value) =>
            SIPHeader.SplitList(value).Select(contact => new SIPContactHeader(SIPUserField.Parse(contact)));

        public override string ToString() => _field.ToString();
    }

    /// <summary>
    /// Cabeceras de un mensaje SIP. The headers SipManager reads have their own properties; every
    /// other header is kept with its name, in the order it came, and written back.
    /// </summary>
    public class SIPHeader
    {
        private static readonly Dictionary<string, string> CompactNames = new(StringComparer.OrdinalIgnoreCase)
        {
            ["v"] = "Via", ["f"] = "From", ["t"] = "To", ["i"] = "Call-ID",
            ["m"] = "Contact", ["l"] = "Content-Length", ["c"] = "Content-Type"
        };

        /// <summary>
        /// Headers without a property of their own are kept privately here, so no caller can read
        /// them, unlike SIPSorcery, which exposes them as the public UnknownHeaders list.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _otherHeaders = new();
        private SIPMethodsEnum _cseqMethod;
        private string _cseqMethodName = string.Empty;

        /// <summary>
        /// Via values stay raw strings in an internal list here, where SIPSorcery's SIPHeader has a
        /// public Vias of type SIPViaSet holding parsed Via headers.
        /// </summary>
        internal List<string> Vias { get; } = new();
        public SIPFromHeader? From { get; set; }
        public SIPToHeader? To { get; set; }
        public string? CallId { get; set; }
        public int CSeq { get; set; }
        public int MaxForwards { get; set; } = -1;
        public string? UserAgent { get; set; }
        public List<SIPContactHeader>? Contact { get; set; }
        public int Expires { get; set; } = -1;
        public string? ContentType { get; set; }
        public int ContentLength { get; set; }

        public SIPMethodsEnum CSeqMethod
        {
            get => _cseqMethod;
            set
            {
                _cseqMethod = value;
                _cseqMethodName = value.ToString();
            }
        }

        /// <summary>
        /// Splits a header value on the commas that stand outside quotes and angle brackets.
        /// </summary>
        internal static IEnumerable<string> SplitList(string value)
        {
            var start = 0;
            var inQuotes = false;
            var inBrackets = false;
            for (int i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (!inQuotes && (c == '<' || c == '>'))
                {
                    inBrackets = c == '<';
                }
                else if (c == ',' && !inQuotes && !inBrackets)
                {
                    yield return value[start..i].Trim();
                    start = i + 1;
                }
            }

            yield return value[start..].Trim();
        }

        internal static SIPHeader Parse(IEnumerable<string> lines)
        {
            var header = new SIPHeader();
            foreach (var line in lines)
            {
                var colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    throw new FormatException($"Cabecera SIP no válida: {line}");
                }

                var name = line[..colon].Trim();
                var value = line[(colon + 1)..].Trim();
                switch ((CompactNames.TryGetValue(name, out var longName) ? longName : name).ToLowerInvariant())
                {
                    case "via":
                        header.Vias.AddRange(SplitList(value));
                        break;
                    case "from":
                        header.From = SIPFromHeader.Parse(value);
                        break;
                    case "to":
                        header.To = SIPToHeader.Parse(value);
                        break;
                    case "call-id":
                        header.CallId = value;
                        break;
                    case "cseq":
                        var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        var method = parts.Length > 1 ? parts[1] : string.Empty;
                        header.CSeq = int.Parse(parts[0]);
                        header._cseqMethod = SIPRequest.ParseMethod(method);
                        header._cseqMethodName = method;
                        break;
                    case "max-forwards":
                        header.MaxForwards = int.Parse(value);
                        break;
                    case "user-agent":
                        header.UserAgent = value;
                        break;
                    case "contact":
                        header.Contact ??= new List<SIPContactHeader>();
                        header.Contact.AddRange(SIPContactHeader.Parse(value));
                        break;
                    case "expires":
                        header.Expires = int.Parse(value);
                        break;
                    case "content-type":
                        header.ContentType = value;
                        break;
                    case "content-length":
                        header.ContentLength = int.Parse(value);
                        break;
                    default:
                        header._otherHeaders.Add(new KeyValuePair<string, string>(name, value));
                        break;
                }
            }

            return header;
        }

        /// <summary>
        /// The headers a response copies from its request, as new objects so that neither message
        /// changes the other.
        /// </summary>
        internal SIPHeader CopyForResponse()
        {
            var copy = new SIPHeader
            {
                From = From != null ? SIPFromHeader.Parse(From.ToString()) : null,
                To = To != null ? SIPToHeader.Parse(To.ToString()) : null,
                CallId = CallId,
                CSeq = CSeq,
                _cseqMethod = _cseqMethod,
                _cseqMethodName = _cseqMethodName
            };
            copy.Vias.AddRange(Vias);
            return copy;
        }

        /// <summary>
        /// Writes the headers as on the wire, Content-Length last and equal to the body's bytes.
        /// </summary>
        internal void Write(StringBuilder text, string? body)
        {
            foreach (var via in Vias)
            {
                text.Append("Via: ").Append(via).Append("\r\n");
            }

            AppendIfSet(text, "From", From?.ToString());
            AppendIfSet(text, "To", To?.ToString());
            AppendIfSet(text, "Call-ID", CallId);
            text.Append("CSeq: ").Append(CSeq).Append(' ').Append(_cseqMethodName).Append("\r\n");
            if (Contact?.Count > 0)
            {
                AppendIfSet(text, "Contact", string.Join(", ", Contact));
            }

            AppendIfSet(text, "Max-Forwards", MaxForwards >= 0 ? MaxForwards.ToString() : null);
            AppendIfSet(text, "User-Agent", UserAgent);
            AppendIfSet(text, "Expires", Expires >= 0 ? Expires.ToString() : null);
            foreach (var other in _otherHeaders)
            {
                AppendIfSet(text, other.Key, other.Value);
            }

            AppendIfSet(text, "Content-Type", ContentType);
            text.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(body ?? string.Empty)).Append("\r\n\r\n");
        }

        private static void AppendIfSet(StringBuilder text, string name, string? value)
        {
            if (value != null)
            {
                text.Append(name).Append(": ").Append(value).Append("\r\n");
            }
        }
    }
}
