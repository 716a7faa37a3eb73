[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Softphone.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void Connect_answers_the_digest_challenge_and_registers()
        {
            using var sipp = Sipp.Start("register");
            using var sip = new SipManager("alice", "secret", "127.0.0.1", "127.0.0.1");
            var events = new SipEvents(sip);

            sip.Connect();

            events.WaitFor("registered:True");
            Assert.True(sip.IsRegistered);
            Assert.True(events.Has("status:Registrado exitosamente"));
            Assert.True(events.Has("log:Registro SIP exitoso (Expires=120s)"));
            sipp.AssertPassed();
        }

        [Fact]
        public void Connect_with_a_wrong_password_ends_rejected()
        {
            using var sipp = Sipp.Start("register");
            using var sip = new SipManager("alice", "wrong", "127.0.0.1", "127.0.0.1");
            var events = new SipEvents(sip);

            sip.Connect();

            events.WaitFor("registered:False");
            Assert.False(sip.IsRegistered);
            Assert.True(events.Has("status:Error: credenciales de registro rechazadas (403)"));
            sipp.AssertPassed();
        }
    }
}
