using System;
using System.Threading;
using System.Threading.Tasks;
using DrabeVio.Utils;
using ValreDex.Utils;
using Xunit;

namespace ValreDex.Tests
{
    /// <summary>Sign-in against the parking web API stand-in (stubs/start-server).</summary>
    public class SignInTests
    {
        [Fact]
        public async Task SeedAccountSignsInAndWrongPasswordIsRefused()
        {
            DesktopSession session = await new SessionSignInClient().Authenticate("asha", "asha-pass-21", 0, 0, CancellationToken.None);
            Assert.Equal("21", session.Profile.staff_id);
            Assert.True(session.Valid(DateTime.UtcNow));

            var refused = await Assert.ThrowsAsync<InvalidOperationException>(
                () => new SessionSignInClient().Authenticate("asha", "wrong-password", 0, 0, CancellationToken.None));
            Assert.Equal("Sign-in was not accepted. Check your staff login and password.", refused.Message);
        }
    }
}
