/*
 * Keeps one entry per deployed site, holding the site's state, a client-app source and, once a
 * gateway name is known, a gateway logic from the factory. SynchronizeSites is the driving call:
 * it drops sites that are no longer listed, adds new ones and replaces a gateway logic when its
 * site moves to another gateway. It then runs Process on each gateway and updates each source's
 * online flag. The other members read the same dictionary under a lock on it and return copies.
 * Dispose empties the dictionary and disposes the gateways in parallel, waiting at most the
 * configured timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;
using Site = Shared.Client.Vpn.Site;

namespace Shared.Client.Logic.Components.Sites
{
    /// <summary>
    /// One gateway logic (control channel, tokens) per site the VPN driver has connected to a gateway.
    /// </summary>
    public class SitesLogic : IClientAppSourcesProvider, IDisposable
    {
        /// <summary>
        /// Gateway stays null until a status with a gateway name arrives while the site is not
        /// disconnected. ClientApps is created together with the entry and kept across gateway
        /// changes.
        /// </summary>
        private class SiteEntry
        {
            public SiteState State;
            public IGatewayLogic Gateway;
            public ClientAppSource ClientApps;
        }

        private readonly GatewayLogicFactory _gatewayLogicFactory;
        /// <summary>
        /// The number of milliseconds Dispose waits for all gateways to finish disposing, as passed
        /// to Task.WaitAll.
        /// </summary>
        private readonly int _gatewayLogoutTimeout;
        /// <summary>
        /// Keyed by site name; the dictionary is also the lock object that guards every access to
        /// it.
        /// </summary>
        private readonly Dictionary<string, SiteEntry> _sites = new Dictionary<string, SiteEntry>();

        public SitesLogic(GatewayLogicFactory gatewayLogicFactory, int gatewayLogoutTimeout)
        {
            _gatewayLogicFactory = gatewayLogicFactory;
            _gatewayLogoutTimeout = gatewayLogoutTimeout;
        }

        public IEnumerable<IClientAppSourceProvider> ClientAppSourceProviders
        {
            get
            {
                lock (_sites)
                {
                    // ToList copies the sources while the lock is held, so callers enumerate a
                    // snapshot.
                    return _sites.Values.Select(entry => entry.ClientApps).ToList();
                }
            }
        }

        public LogicStatus Status
        {
            get
            {
                lock (_sites)
                {
                    // Reports Working while any site that is not disconnected has no gateway
                    // logic, or one that is not connected, such as a site that is Up whose gateway
                    // is still connecting. With no sites, or with every site disconnected or
                    // connected, it reports Idle.
                    return _sites.Values.Any(entry => entry.State != SiteState.Disconnected && entry.Gateway?.IsConnected != true)
                        ? LogicStatus.Working
                        : LogicStatus.Idle;
                }
            }
        }

        public List<Site> GetSites()
        {
            lock (_sites)
            {
                // Builds Vpn.Site values, not Types.Site values, from the site name, the current
                // gateway name and the IsConnected result.
                return _sites.Select(pair => new Site(new SiteInfo(pair.Key) { GatewayName = pair.Value.Gateway?.GatewayName })
                {
                    Connected = IsConnected(pair.Value)
                }).ToList();
            }
        }

        public void SynchronizeSites(Types.Sites sites, Time currentTime)
        {
            lock (_sites)
            {
                // The keys are copied with ToList first, because removing from a Dictionary while
                // enumerating its keys would throw.
                foreach (var removed in _sites.Keys.Where(name => !sites.Statuses.ContainsKey(name)).ToList())
                {
                    Log.Info($"Site '{removed}' is no longer deployed.");
                    _sites[removed].Gateway?.Dispose();
                    _sites.Remove(removed);
                }

                foreach (var pair in sites.Statuses)
                {
                    if (!_sites.TryGetValue(pair.Key, out var entry))
                    {
                        // A new site gets an entry whose client-app source is named after the
                        // site.
                        entry = new SiteEntry { ClientApps = new ClientAppSource(pair.Key) };
                        _sites[pair.Key] = entry;
                    }

                    var status = pair.Value;
                    entry.State = status.SiteState;
                    // The gateway logic is replaced only when the site is not disconnected, the
                    // status names a gateway and that name differs from the current one. For
                    // example, site "eu" moving from "gw1" to "gw2" disposes the gw1 logic and
                    // creates one with the id "eu/gw2". A disconnected status keeps the old logic.
                    if (entry.State != SiteState.Disconnected && !string.IsNullOrEmpty(status.GatewayName)
                        && entry.Gateway?.GatewayName != status.GatewayName)
                    {
                        entry.Gateway?.Dispose();
                        entry.Gateway = _gatewayLogicFactory.CreateGatewayLogic(pair.Key, status.GatewayName,
                            $"{pair.Key}/{status.GatewayName}", entry.ClientApps);
                    }

                    // Runs on every synchronization, including for disconnected sites that still
                    // hold a gateway logic.
                    entry.Gateway?.Process(currentTime);
                    // A site counts as online only when it is Up and its gateway is connected.
                    entry.ClientApps.IsOnline = IsConnected(entry);
                }
            }
        }

        public void Dispose()
        {
            List<IGatewayLogic> gateways;
            lock (_sites)
            {
                // The gateways are collected and the dictionary is cleared under the lock;
                // disposal starts only after the lock is released.
                gateways = _sites.Values.Where(entry => entry.Gateway != null).Select(entry => entry.Gateway).ToList();
                _sites.Clear();
            }

            // Each Dispose runs on a pool thread, in parallel with the others. WaitAll returns
            // false once the timeout passes; unfinished disposals keep running, and only a warning
            // is logged. An exception from any Dispose surfaces as an AggregateException.
            if (!Task.WaitAll(gateways.Select(gateway => Task.Run(gateway.Dispose)).ToArray(), _gatewayLogoutTimeout))
            {
                Log.Warn("Not all gateways were logged out in time.");
            }
        }

        private static bool IsConnected(SiteEntry entry)
        {
            // Both conditions are required: a site that is Up with an unconnected gateway, or a
            // connected gateway on a site that is not Up, counts as not connected.
            return entry.State == SiteState.Up && entry.Gateway?.IsConnected == true;
        }
    }
}
