// Stand-in for the SIPSorcery package (not served by any registry here). SipManager signals over
// its own UDP socket and never places a call through the agent, so the transport and the agent
// are plain stand-ins: the agent holds no call, and Hangup has nothing to end.
using System;

namespace SIPSorcery.SIP
{
    public class SIPTransport
    {
        public void Shutdown()
        {
        }
    }
}

namespace SIPSorcery.SIP.App
{
    public class SIPUserAgent
    {
        public SIPUserAgent(SIPSorcery.SIP.SIPTransport transport, SIPSorcery.SIP.SIPURI? outboundProxy, bool isAsync)
        {
        }

#pragma warning disable CS0067 // El agente no lleva llamadas: nunca cuelga una.
        public event Action<object?>? OnCallHungup;
#pragma warning restore CS0067

        public bool IsCallActive => false;

        public void Hangup()
        {
        }
    }
}
