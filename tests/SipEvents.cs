namespace Softphone.Tests
{
    /// <summary>
    /// Records every SipManager event as text, in the order they fire, for the tests to wait on.
    /// </summary>
    internal sealed class SipEvents
    {
        private readonly List<string> _events = new();

        public SipEvents(SipManager sip)
        {
            sip.OnRegistrationStateChanged += registered => Add($"registered:{registered}");
            sip.OnCallStateChanged += inCall => Add($"inCall:{inCall}");
            sip.OnStatusMessage += message => Add($"status:{message}");
            sip.OnCallLog += message => Add($"log:{message}");
            sip.OnIncomingCall += call => Add($"incoming:{call.CallerId}|{call.DisplayName}");
            sip.OnIncomingCallCancelled += () => Add("incomingCancelled");
            sip.OnOutgoingDialStarted += () => Add("dialStarted");
            sip.OnOutgoingDialEnded += () => Add("dialEnded");
        }

        private void Add(string e)
        {
            lock (_events)
            {
                _events.Add(e);
            }
        }

        public bool Has(string e) => Count(e) > 0;

        /// <summary>
        /// Waits up to 10 s until the event has fired the given number of times.
        /// </summary>
        public void WaitFor(string e, int times = 1)
        {
            SpinWait.SpinUntil(() => Count(e) >= times, TimeSpan.FromSeconds(10));
            lock (_events)
            {
                Assert.True(Count(e) >= times, $"No llegó '{e}' ({times}). Eventos: {string.Join(" | ", _events)}");
            }
        }

        private int Count(string e)
        {
            lock (_events)
            {
                return _events.Count(x => x == e);
            }
        }
    }
}
