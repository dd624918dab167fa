/*
 * Keeps one SiteLogic per site id in step with each Sites snapshot from the caller.
 * SynchronizeSites marks the component Working, disposes logics whose ids are gone, and adds
 * logics for new ids. ProcessSites then gives every logic its current status and runs Process in
 * parallel tasks for each site that is not Disconnected, waiting until all of them finish. Status
 * returns to Idle only if every logic reports Idle afterwards. Dispose tears down all logics in
 * parallel, and the logout timeout limits the wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Vpn;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Sites
{
    public class SitesLogic : ISitesLogic
    {
        private readonly IGatewayLogicFactory _gatewayLogicFactory;
        /// <summary>
        /// Passed to Task.WaitAll as milliseconds when disposing, and -1 there means wait without
        /// limit.
        /// </summary>
        private readonly int _logoutTimeout;

        private readonly Dictionary<string, SiteLogic> _siteLogics = new Dictionary<string, SiteLogic>();

        public LogicStatus Status { get; private set; }

        public SitesLogic(IGatewayLogicFactory gatewayLogicFactory, int logoutTimeout) {
            _gatewayLogicFactory = gatewayLogicFactory;
            _logoutTimeout = logoutTimeout;
        }

        public List<VpnService> GetServices(bool tunConnected) {
            // A site counts as connected only when the tunnel is up and its SiteLogic reports
            // Idle.
            return _siteLogics?.Select((pair, i) => new VpnService(pair.Value.SiteId) {
                Connected = tunConnected && pair.Value?.Status == LogicStatus.Idle,
                ConnectedGateway = pair.Value.ConnectedGateway,
            }).ToList();
        }

        public void Dispose() {
            Log.Debug($"Dispose all {_siteLogics.Count} siteLogics");

            // Task.WaitAll returns when the timeout expires, so disposals still running after that
            // keep going in the background. The dictionary itself is not cleared.
            var tasks = _siteLogics.Select(siteLogic => new Task(() => siteLogic.Value.Dispose())).ToList();
            StartAndWaitForTasks(tasks, _logoutTimeout);
        }

        public void SynchronizeSites(Sites.Types.Sites sites, Time currentTime) {
            Status = LogicStatus.Working;
            var siteIds = sites.Statuses.Keys.ToList();
            var siteLogicsToDelete = FindDeletedSiteLogics(siteIds);
            var siteIdsToNewSiteLogics = FindNewSites(siteIds);

            // Removals run before additions. Ids in the new snapshot are never in the delete list,
            // so both passes can run against the same dictionary.
            foreach (var siteId in siteLogicsToDelete) {
                if (_siteLogics.ContainsKey(siteId)) {
                    Log.Debug($"Remove sitelogic with id '{siteId}'");
                    _siteLogics[siteId].Dispose();
                    _siteLogics.Remove(siteId);
                }
            }

            foreach (var siteId in siteIdsToNewSiteLogics) {
                Log.Debug($"Add sitelogic with id '{siteId}'");
                _siteLogics[siteId] = new SiteLogic(siteId, _gatewayLogicFactory);
            }

            ProcessSites(currentTime, sites.Statuses);
            // With no sites, All returns true, so an empty snapshot leaves the component Idle.
            if (AreAllSiteLogicsIdle()) {
                Status = LogicStatus.Idle;
            }
        }

        private void ProcessSites(Time currentTime, IReadOnlyDictionary<string, Sites.Types.SiteStatus> siteStatuses) {
            var tasks = new List<Task>();
            foreach (var keyValue in _siteLogics) {
                var siteLogic = keyValue.Value;
                var siteId = siteLogic.SiteId;
                // The indexer throws if a logic has no entry, so every key must already match the
                // snapshot, which the add and delete passes just ensured.
                siteLogic.SiteStatus = siteStatuses[siteId];

                // A Disconnected site still gets its new status but is not processed. Its existing
                // gateway logic is kept rather than disposed.
                if (siteStatuses[siteId].SiteState == Sites.Types.SiteState.Disconnected) continue;

                tasks.Add(new Task(() => siteLogic.Process(currentTime)));
            }

            StartAndWaitForTasks(tasks);
        }

        /// <summary>
        /// With the default timeout of -1, this waits until every task ends. If any task faults,
        /// WaitAll throws an AggregateException, and only its first inner exception is logged, so
        /// the other failures are not reported.
        /// </summary>
        private static void StartAndWaitForTasks(List<Task> tasks, int timeout = -1) {
            foreach (var task in tasks) {
                task.Start();
            }

            try {
                Task.WaitAll(tasks.ToArray(), timeout);
            } catch (AggregateException e) {
                Log.Error($"[StartAndWaitForTasks: AggregateException of type '{e.InnerException?.GetType()}' with message '{e.InnerException?.Message}' and stacktrace '{e.InnerException?.StackTrace}']");
            }
        }

        private bool AreAllSiteLogicsIdle() {
            return _siteLogics.Values.All(siteLogic => siteLogic.Status == LogicStatus.Idle);
        }


        private List<string> FindNewSites(IList<string> siteIds) {
            // Only ids with no existing logic are returned. A null list yields an empty result.
            return (siteIds == null) ? new List<string>() : siteIds.Where(siteId => !_siteLogics.ContainsKey(siteId)).ToList();
        }

        private List<string> FindDeletedSiteLogics(IList<string> siteIds) {
            // Only ids of existing logics that are missing from the snapshot are returned. A null
            // list yields an empty result, so nothing is deleted.
            return (siteIds == null) ? new List<string>() : _siteLogics.Select(sitePair => sitePair.Value.SiteId).Where(siteId => !siteIds.Contains(siteId)).ToList();
        }
    }
}
