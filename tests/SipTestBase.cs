namespace Softphone.Tests
{
    /// <summary>
    /// SipManager as MainWindow builds it, with proxy and domain pointing at sipp on this machine;
    /// every manager a test makes is disposed after it.
    /// </summary>
    public abstract class SipTestBase : IDisposable
    {
        private readonly List<SipManager> _managers = new();

        internal SipManager Connect(out SipEvents events, string password = "secret", List<string>? enabledCodecs = null)
        {
            var sip = new SipManager("alice", password, "127.0.0.1", "127.0.0.1", enabledCodecs);
            _managers.Add(sip);
            events = new SipEvents(sip);
            sip.Connect();
            return sip;
        }

        internal SipManager Register(out SipEvents events, List<string>? enabledCodecs = null)
        {
            using var sipp = Sipp.Start("register");
            var sip = Connect(out events, enabledCodecs: enabledCodecs);
            events.WaitFor("registered:True");
            sipp.AssertPassed();
            return sip;
        }

        public void Dispose()
        {
            _managers.ForEach(sip => sip.Dispose());
        }
    }
}
