namespace Softphone.Tests
{
    public class OutboundCallTests : SipTestBase
    {
        // On these machines NAudio's recording throws once the RTP starts (no winmm), so the
        // tests follow the call up to "Audio de llamada iniciado" and what the far end sees.
        [Fact]
        public void MakeCall_authenticates_acknowledges_prack_and_200_and_Hangup_sends_bye()
        {
            var sip = Register(out var events);
            using var sipp = Sipp.Start("outbound");

            sip.MakeCall("55 12-34");

            events.WaitFor("log:Audio de llamada iniciado");
            Assert.True(events.Has("log:Número normalizado: 551234"));
            Assert.True(sip.IsInCall);

            sip.Hangup();
            events.WaitFor("inCall:False");
            sipp.AssertPassed();
            Assert.False(sip.IsCallSessionActive);
        }

        [Fact]
        public void Hangup_while_ringing_cancels_and_mute_toggles_during_the_call()
        {
            var sip = Register(out var events);
            using var sipp = Sipp.Start("cancel");

            sip.MakeCall("5551234");
            events.WaitFor("status:Timbrando...");
            Assert.True(sip.ToggleMute());
            Assert.False(sip.ToggleMute());

            sip.Hangup();
            events.WaitFor("dialEnded");
            sipp.AssertPassed();
            Assert.False(events.Has("status:Llamada establecida"));
            Assert.False(sip.IsCallSessionActive);
        }

        [Fact]
        public void A_number_without_digits_is_not_dialled_and_a_busy_answer_ends_the_dial()
        {
            var sip = Register(out var events);

            sip.MakeCall("abc");
            events.WaitFor("status:El número de destino está vacío o tiene caracteres inválidos");
            Assert.False(events.Has("dialStarted"));

            using var sipp = Sipp.Start("busy");
            sip.MakeCall("5551234");
            events.WaitFor("dialEnded");
            sipp.AssertPassed();
            Assert.True(events.Has("log:Destino ocupado (486)"));
            Assert.False(sip.IsCallSessionActive);
        }
    }
}
