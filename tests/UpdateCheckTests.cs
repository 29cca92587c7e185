using System;
using System.Globalization;
using System.Threading;
using taltarex.Downloader.UI.Tools;
using Xunit;

namespace taltarex.Downloader.Tests
{
    [Collection("stub")]
    public class UpdateCheckTests
    {
        /// <summary>
        /// Taking the server ties this class to the collection fixture, so the stub is running
        /// before any check.
        /// </summary>
        public UpdateCheckTests(StubServer stub)
        {
        }

        private static ProgramUpdateChecker Check(Version version)
        {
            var checker = new ProgramUpdateChecker();
            var completed = new ManualResetEventSlim();
            bool failed = false;
            checker.ErrorOccurred += (sender, args) => failed = true;
            checker.Completed += (sender, args) => completed.Set();

            // A fixed culture keeps the request the same on every machine.
            checker.CheckForUpdates(version, CultureInfo.GetCultureInfo("en-US"));

            // Completion is awaited for at most 30 s. An error event alone fails the test.
            Assert.True(completed.Wait(30000));
            Assert.False(failed);
            Assert.False(checker.IsChecking);
            return checker;
        }

        [Fact]
        public void TheUpdateServiceTellsOfNoUpdateWhenTheVersionIsCurrent()
        {
            // The stub's newest release is 1.1.0.0.
            Assert.False(Check(new Version(1, 1, 0, 0)).HasUpdate);
        }
    }
}
