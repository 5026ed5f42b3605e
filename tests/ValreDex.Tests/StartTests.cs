using System.Linq;
using System.Windows.Forms;
using DrabeVio;
using ValreDex.Utils;
using Xunit;

namespace ValreDex.Tests
{
    /// <summary>
    /// This class is not in the GlobalData collection because it sets no shared state.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void SignInFormOpensInTheTwoPanelLayout()
        {
            using (var login = new Login())
            {
                Assert.Single(login.Controls.Find("LoginBrandPanel", false));
                Control card = login.Controls.Find("LoginCard", false).Single();
                Assert.Same(card, login.Controls.Find("btnLogin", true).Single().Parent);
                Assert.Equal("DESKTOP APP  /  v" + DesktopUpdates.CurrentVersion.ToString(3), card.Controls["label9"].Text);
                Assert.Equal(4, DesktopUpdates.CurrentVersion.ToString(4).Split('.').Length);
            }
        }
    }
}
