/*
 * Holds the latest app list reported by one source, plus a dirty flag that the synchronizer polls.
 * Setting ClientApps or changing IsOnline raises SourceChanged, and ConsumeClientApps clears the
 * flag and returns the list. The ClientApps setter and ConsumeClientApps share a lock, so a list
 * set concurrently is either returned or leaves SourceChanged true.
 */
namespace Shared.Client.Logic.Components.ClientApps {
    using System.Collections.Generic;
    using Client.Logic.Components.ClientApps.Interfaces;
    using Client.Logic.Components.ClientApps.Types;

    public class ClientAppSource : IClientAppSourceProvider {
        public string Id { get; }
        private readonly object _sourceChangeLock = new object();
        private bool _isOnline;
        public bool SourceChanged { get; private set; }
        public bool IsOnline {
            get => _isOnline;
            set {
                // Only an actual transition marks the source changed; assigning the same value
                // again does not.
                if (_isOnline != value) {
                    SourceChanged = true;
                }
                _isOnline = value;
            }
        }

        private List<ClientApp> _clientApps;
        public List<ClientApp> ClientApps {
            set {
                lock (_sourceChangeLock) {
                    SourceChanged = true;
                    _clientApps = value;
                }
            }
        }

        public ClientAppSource(string id) {
            Id = id;
            _clientApps = null;
        }

        public List<ClientApp> ConsumeClientApps() {
            lock (_sourceChangeLock) {
                SourceChanged = false;
                return _clientApps;
            }
        }

        /// <summary>
        /// Empties the last list object in place, which ConsumeClientApps may already have returned
        /// to a caller, and does not raise SourceChanged.
        /// </summary>
        public void Clear() {
            _clientApps?.Clear();
        }
    }
}
