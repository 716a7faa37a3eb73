/*
 * Turns off xUnit's parallel runs for the whole test assembly, then checks registration. A good
 * password registers, logs Expires=120s, and Disconnect unregisters it under the unregister
 * scenario. A wrong password ends with a 403 status and registered:False.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Softphone.Tests
{
    public class RegistrationTests : SipTestBase
    {
        [Fact]
        public void Connect_answers_the_digest_challenge_and_Disconnect_unregisters()
        {
            var sip = Register(out var events);

            Assert.True(sip.IsRegistered);
            Assert.True(events.Has("status:Registrado exitosamente"));
            Assert.True(events.Has("log:Registro SIP exitoso (Expires=120s)"));

            // Started only after registering, just before Disconnect, so this scenario sees only
            // the unregister.
            using var sipp = Sipp.Start("unregister");
            sip.Disconnect();
            sipp.AssertPassed();
            Assert.False(sip.IsRegistered);
            Assert.True(events.Has("registered:False"));
        }

        [Fact]
        public void Connect_with_a_wrong_password_ends_rejected()
        {
            using var sipp = Sipp.Start("register");
            var sip = Connect(out var events, "wrong");

            events.WaitFor("registered:False");
            sipp.AssertPassed();
            Assert.False(sip.IsRegistered);
            Assert.True(events.Has("status:Error: credenciales de registro rechazadas (403)"));
        }
    }
}
