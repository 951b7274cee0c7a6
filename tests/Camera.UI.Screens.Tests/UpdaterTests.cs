/*
 * Checks that `AppAutoUpdater`, pointed at a feed on a closed local port, finishes its check
 * without throwing and reports no update, a non-null installed version and no install in progress.
 */
using Xunit;

namespace Camera.UI.Screens.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void CheckWithoutAnUpdateReportsTheInstalledVersionAndNoUpdate()
        {
            using (var updater = new AppAutoUpdater("http://127.0.0.1:9/updates/update.xml"))
            {
                // `Wait` blocks until the check ends; a fault would come back wrapped in an
                // `AggregateException`.
                updater.CheckUpdateAsync().Wait();

                Assert.False(updater.HasUpdate);
                Assert.False(updater.UpdateInfo.IsUpdateAvailable);
                Assert.NotNull(updater.InstalledVersionText);
                Assert.False(updater.IsInstallingUpdate);
            }
        }
    }
}
