/*
 * Places calls from a registered SipManager against Sipp scenarios that start only after
 * registering. Each test waits for the status or log event that marks a stage, then checks that
 * the scenario passed and that no call session is left. The last test also covers two dials
 * refused with a status message, and a busy answer.
 */
namespace Softphone.Tests
{
    public class OutboundCallTests : SipTestBase
    {
        // On these machines NAudio has no sound device (no winmm), as on a PC without a
        // microphone: the call goes on without audio, and the tests follow what the far end sees.
        [Fact]
        public void MakeCall_offers_the_enabled_codecs_authenticates_acknowledges_prack_and_200_mutes_and_Hangup_sends_bye()
        {
            var sip = Register(out var events, new List<string> { "PCMA" });
            using var sipp = Sipp.Start("outbound", "hangup");

            // Spaces and the dash are dropped, so "55 12-34" becomes 551234, as the log checked
            // below shows.
            sip.MakeCall("55 12-34");

            events.WaitFor("status:Llamada establecida");
            Assert.True(events.Has("log:Número normalizado: 551234"));
            Assert.True(sip.IsInCall);
            // ToggleMute returns the new state: true on the first call, false on the second.
            Assert.True(sip.ToggleMute());
            Assert.False(sip.ToggleMute());

            sip.Hangup();
            events.WaitFor("inCall:False");
            sipp.AssertPassed();
            Assert.False(sip.IsCallSessionActive);
        }

        [Fact]
        public void An_established_call_acknowledges_a_repeated_200_busies_a_second_invite_and_ends_on_bye()
        {
            var sip = Register(out var events, new List<string> { "PCMA" });
            using var sipp = Sipp.Start("outbound", "in-call");

            sip.MakeCall("551234");

            events.WaitFor("log:Llamada finalizada (BYE remoto)");
            sipp.AssertPassed();
            Assert.False(events.Has("incoming:carol|"));
            Assert.False(sip.IsCallSessionActive);
        }

        [Fact]
        public void Hangup_while_ringing_cancels()
        {
            var sip = Register(out var events);
            using var sipp = Sipp.Start("cancel");

            sip.MakeCall("5551234");
            // Hangup is called only once ringing is reported, so it falls in the ringing stage
            // that the cancel scenario expects.
            events.WaitFor("status:Timbrando...");

            sip.Hangup();
            events.WaitFor("dialEnded");
            sipp.AssertPassed();
            Assert.False(events.Has("status:Llamada establecida"));
            Assert.False(sip.IsCallSessionActive);
        }

        [Fact]
        public void Disconnect_while_ringing_cancels_the_call()
        {
            var sip = Register(out var events);
            using var sipp = Sipp.Start("cancel");

            sip.MakeCall("5551234");
            events.WaitFor("status:Timbrando...");

            // There is no dialEnded wait here: the scenario passing shows that Disconnect still
            // ended the ringing call.
            sip.Disconnect();
            sipp.AssertPassed();
            Assert.False(sip.IsRegistered);
        }

        [Fact]
        public void A_number_without_digits_or_a_call_before_registering_is_not_dialled_and_a_busy_answer_ends_the_dial()
        {
            var unregistered = new SipManager("alice", "secret", "127.0.0.1", "127.0.0.1");
            var unregisteredEvents = new SipEvents(unregistered);
            unregistered.MakeCall("5551234");
            // The refusal text also reports the registered flag and that no user agent exists yet.
            Assert.True(unregisteredEvents.Has("status:No está registrado en el servidor SIP. Registrado: False, UserAgent: NULL"));

            var sip = Register(out var events);

            sip.MakeCall("abc");
            // abc has no digits, so the number is refused and dialStarted never fires.
            events.WaitFor("status:El número de destino está vacío o tiene caracteres inválidos");
            Assert.False(events.Has("dialStarted"));

            // Started only after the two refused dials, so the busy scenario sees just this one
            // call.
            using var sipp = Sipp.Start("busy");
            sip.MakeCall("5551234");
            events.WaitFor("dialEnded");
            sipp.AssertPassed();
            Assert.True(events.Has("log:Destino ocupado (486)"));
            Assert.False(sip.IsCallSessionActive);
        }
    }
}
