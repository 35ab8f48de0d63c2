using System.IO;
using Xunit;

namespace HCL.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void MainWithWrongArgumentsPrintsUsage()
        {
            TestRun run = new TestRun().Run("only-one-folder");
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("Usage: hcl", run.Output);
        }
    }
}
