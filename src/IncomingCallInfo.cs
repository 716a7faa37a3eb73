/*
 * Holds a caller id and an optional name; DisplayText shows "Bob (bob)", or just "bob" when the
 * name is blank.
 */
namespace Softphone
{
    public class IncomingCallInfo
    {
        public string CallerId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string DisplayText => string.IsNullOrWhiteSpace(DisplayName)
            ? CallerId
            : $"{DisplayName} ({CallerId})";
    }
}
