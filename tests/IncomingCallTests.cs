/*
 * Runs SipManager against the Sipp scenarios named at the start of each test. After Connect, each
 * step waits for the event it needs before acting on the call. Each test ends by checking that the
 * scenario passed and that no call is left pending or up.
 */
namespace Softphone.Tests
{
    public class IncomingCallTests : SipTestBase
    {
        [Fact]
        public void Incoming_call_rings_is_answered_busies_a_second_invite_and_ends_on_bye()
        {
            using var sipp = Sipp.Start("register", "incoming");
            var sip = Connect(out var events);

            events.WaitFor("incoming:bob|Bob");
            Assert.True(sip.HasPendingIncomingCall);
            sip.AnswerIncomingCall();

            events.WaitFor("inCall:False");
            sipp.AssertPassed();
            Assert.True(events.Has("log:Llamada entrante finalizada (BYE remoto)"));
            // The second caller must never be offered as an incoming call while the first call is
            // up.
            Assert.False(events.Has("incoming:carol|"));
            Assert.False(sip.IsInCall);
        }

        [Fact]
        public void Incoming_calls_end_when_rejected_or_cancelled_by_the_caller()
        {
            using var sipp = Sipp.Start("register", "incoming-ended");
            var sip = Connect(out var events);

            events.WaitFor("incoming:bob|Bob");
            // A local reject must end in incomingCancelled, just as the caller's own cancel does
            // later.
            sip.RejectIncomingCall();
            events.WaitFor("incomingCancelled");

            events.WaitFor("incoming:carol|");
            events.WaitFor("incomingCancelled", 2);
            sipp.AssertPassed();
            Assert.True(events.Has("log:Llamada entrante cancelada"));
            Assert.False(sip.HasPendingIncomingCall);
        }
    }
}
