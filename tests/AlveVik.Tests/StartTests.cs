using System;
using System.Windows.Forms;
using Xunit;

namespace AlveVik.Tests
{
    [Collection("program")]
    public class StartTests
    {
        // J1: the first copy checks the version, opens its window and loads the start URL.
        [Fact]
        public void FirstCopyOpensTheWindowOnTheStartUrl()
        {
            using (var server = new LocalServer())
            using (var run = new ProgramRun(server))
            {
                server.WaitFor("/gameroom/check_blocked_version");
                Driver.Until(() => run.Driver.Address != null, "the start URL");
                Assert.Contains("/gameroom", run.Driver.Address);
                Assert.True(run.Driver.Form.Visible);
            }
        }
    }
}
