/*
 * Drives the client's update offer through its states by calling the logic directly and answering
 * the one pending offer found in the action center. Each test starts from a fresh file under the
 * system temp folder, handed to TriggerVersionUpdate as a file URI, and waits until its offer is
 * Informed. Where a test needs the updater, an UpdaterServiceStandIn collects the paths it is
 * sent; the tests without one see the error path.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Torlavio.Stratus.WindowsClient.Updater;
using Windows.Shared.Resources;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// The states of the client's update offer (VersionUpdateLogic as WindowsVersionUpdateLogic
    /// runs it): Informed once the installer is downloaded, Confirmed on the user's yes and back
    /// on cancel, handed to the updater when Confirmed is answered or counted down, Informed with
    /// an error when the updater cannot take it, Succeeded after the upgrade.
    /// </summary>
    [Collection(ClientCollection.Name)]
    public class VersionUpdateLogicTests : IDisposable
    {
        private readonly ActionCenter _actionCenter = new ActionCenter();
        private readonly TestSettings _settings = new TestSettings();
        private readonly WindowsVersionUpdateLogic _logic;
        /// <summary>
        /// A new GUID per test instance keeps each test's installer file apart from every other's.
        /// </summary>
        private readonly string _installer = Path.Combine(Path.GetTempPath(), "evsatix-update-" + Guid.NewGuid().ToString("N") + ".exe");

        public VersionUpdateLogicTests()
        {
            // The two-byte content is what the handoff test reads back from the path the updater
            // received, showing the file itself arrived.
            File.WriteAllText(_installer, "MZ");
            _logic = new WindowsVersionUpdateLogic(_settings, _actionCenter);
            _logic.TriggerVersionUpdate(new Uri(_installer).AbsoluteUri);
            Offer(NewClientUpdateState.Informed);
        }

        /// <summary>
        /// A Confirmed offer left behind would start its countdown's update in a later test.
        /// </summary>
        public void Dispose()
        {
            foreach (var offer in Offers().Where(offer => offer.UpdateState == NewClientUpdateState.Confirmed))
            {
                offer.Cancel();
            }

            File.Delete(_installer);
            // File.Delete does nothing when the file is absent, so cleanup runs whether or not the
            // test got as far as the handoff.
            File.Delete(Path.Combine(ProgramPaths.TempEvsaTixPath, Path.GetFileName(_installer)));
        }

        [Fact]
        public void OffersTheDownloadedInstallerAndKeepsTheOfferOnCancel()
        {
            Assert.True(_actionCenter.HasPendingVersionUpdate);
            Assert.True(_logic.HasPendingVersionUpdate());
            _logic.ConfirmVersionUpdate();
            // Cancelling a Confirmed offer returns it to Informed, and submitting that moves it to
            // Confirmed again.
            Offer(NewClientUpdateState.Confirmed).Cancel();
            Offer(NewClientUpdateState.Informed).Submit();
            Offer(NewClientUpdateState.Confirmed);
        }

        [Fact]
        public void HandsTheInstallerToTheUpdaterWhenConfirmedIsAnsweredOrCountedDown()
        {
            using (var updater = new UpdaterServiceStandIn())
            {
                Offer(NewClientUpdateState.Informed).Submit();
                Offer(NewClientUpdateState.Confirmed).Submit();
                Assert.True(updater.Paths.TryTake(out var path, 10000));
                Assert.Equal("MZ", File.ReadAllText(path));
                Assert.True(_settings.ShowUpdateSuccess);
                Assert.False(_logic.HasPendingVersionUpdate());

                // Nothing answers this Confirmed offer, so only its countdown can send the second
                // path.
                _logic.ConfirmVersionUpdate();
                Assert.True(updater.Paths.TryTake(out _, 10000), "the countdown of 5 s did not start the update");
                Assert.Empty(_actionCenter.GetPendingConsumerActions());
            }
        }

        [Fact]
        public void OffersAgainWithTheErrorWhenTheUpdaterCannotBeReached()
        {
            Offer(NewClientUpdateState.Informed).Submit();
            Offer(NewClientUpdateState.Confirmed).Submit();
            var offer = Offer(NewClientUpdateState.Informed);
            Assert.Equal("The update service could not be reached.", offer.ErrorMessage?.Message);
            Assert.False(_settings.ShowUpdateSuccess);
        }

        [Fact]
        public void ShowsTheSuccessAfterTheUpgradeUntilTheUserHasSeenIt()
        {
            // With ShowUpdateSuccess unset, the constructor's Informed offer stays the only one.
            _logic.CheckPostUpgrade();
            Assert.Equal(NewClientUpdateState.Informed, Assert.Single(Offers()).UpdateState);
            _settings.ShowUpdateSuccess = true;
            // With the flag set, a Succeeded offer appears; submitting it removes it and clears
            // the flag.
            _logic.CheckPostUpgrade();
            Assert.False(_actionCenter.HasPendingVersionUpdate);
            Offer(NewClientUpdateState.Succeeded).Submit();
            Assert.Empty(Offers());
            Assert.False(_settings.ShowUpdateSuccess);
        }

        private NewClientUpdateAction[] Offers()
        {
            return _actionCenter.GetPendingConsumerActions().OfType<NewClientUpdateAction>().ToArray();
        }

        /// <summary>
        /// The one offer, once it is in that state (the download completes on another thread).
        /// </summary>
        private NewClientUpdateAction Offer(NewClientUpdateState state)
        {
            // Up to 100 rounds of 100 ms, about 10 s; on timeout the assertions below report the
            // wrong count or state.
            for (var wait = 0; wait < 100 && !(Offers().Length == 1 && Offers()[0].UpdateState == state); wait++)
            {
                Thread.Sleep(100);
            }

            var offer = Assert.Single(Offers());
            Assert.Equal(state, offer.UpdateState);
            return offer;
        }
    }
}
