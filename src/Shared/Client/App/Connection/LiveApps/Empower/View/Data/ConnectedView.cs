/*
 * Builds the ConnectedDataContract for the connected screen from a ModelData snapshot. GetContract
 * maps sites and app shortcuts directly, filters user actions through GetUserActionContracts, and
 * keeps only entitlements of connected sites through GetEntitlementsContracts. It also adds a
 * freshly built setup contract from the action center. Building the contract changes shared state:
 * CreateContract clears each action's fullscreen flag and error message once it has read them, and
 * each site's entitlement list is sorted in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.View.Data {
    public class ConnectedView {
        private readonly EmpowerActionCenter _empowerActionCenter;

        public ConnectedView(EmpowerActionCenter empowerActionCenter) {
            _empowerActionCenter = empowerActionCenter;
        }

        /// <summary>
        /// Fills the fields every action has, then uses pattern matching to add fields for specific
        /// action types. Null errors are dropped and the remaining messages are joined with " - ",
        /// so errors "A" and "B" become "A - B" and no errors give an empty string.
        /// </summary>
        private UserActionDataContract CreateContract(IUserAction action) {
            UserActionDataContract contract = new UserActionDataContract {
                Type = action.Type,
                Message = action.Message,
                Source = action.Source,
                ErrorMessage = string.Join(" - ", action.GetErrorMessages()
                    .Where(err => err != null)
                    .Select(err => err.Message)),
                Id = action.Id,
                Processing = action.Processing,
                Success = action.ShowSuccessfulCheck,
                Show = action.ShowFullscreen
            };

            // We don't want to show these anymore
            action.ShowFullscreen = false;
            // The reset must come after the contract is built, because Show and ErrorMessage are
            // read above; a second GetContract call for the same action then sends Show false.
            action.ErrorMessage = null;

            if (action is RenewSamlTokenAction samlAction) contract.ProviderName = samlAction.Name;
            if (action is EnterPasswordSamlAction passwordSamlAction) contract.ProviderName = passwordSamlAction.Name;

            // Setup data for the authenticator app is only sent for code-based OTP, so FIDO2 and
            // push actions leave Barcode, Secret and OtpUrl unset.
            if (action is OtpAction otpAction && !otpAction.FIDO2 && !otpAction.Push) {
                contract.Barcode = otpAction.Barcode;
                contract.Secret = otpAction.Secret;
                contract.OtpUrl = otpAction.OtpUrl;
            }

            if (action is NewClientUpdateAction updateAction) {
                contract.IsDownloading = updateAction.IsDownloading;
                contract.IsInformed = updateAction.IsInformed;
                contract.UpdateLink = updateAction.UpdateLink;
                contract.RedHatSeven = updateAction.RedHatSeven;
            }

            if (action is PasswordExpirationAction expiresAction) {
                // RoundtripKind keeps the UTC or offset marker from the timestamp, so
                // ToUniversalTime converts correctly. Ceiling rounds part days up: 36 hours left
                // gives 1.5 and "2", and 1.5 days past gives -1.5 and "-1".
                if (DateTime.TryParse(expiresAction.ExpirationTimestamp, null, System.Globalization.DateTimeStyles.RoundtripKind, out var expirationTime)) {
                    contract.ExpirationDays = Math.Ceiling((expirationTime.ToUniversalTime() - DateTime.UtcNow).TotalDays).ToString();
                } else {
                    // When parsing fails, ExpirationDays stays unset and only a log entry records
                    // the bad value.
                    Log.Error($"Could not parse datetime: {expiresAction.ExpirationTimestamp}");
                }
            }
            
            return contract;
        }

        private List<UserActionDataContract> GetUserActionContracts(IReadOnlyCollection<IUserAction> userActions) {
            // If any pending action is a renew action, only prioritized actions are sent; the
            // renew action itself appears only if it is prioritized too. With no renew action,
            // every action is sent.
            if (userActions.Where(action => action is IRenewUserAction).ToList().Count > 0) {
                return userActions
                    .Where(action => action.Prioritized)
                    .Select(CreateContract)
                    .ToList();
            }
            
            return userActions.Select(CreateContract).ToList();
        }
        
        /// <summary>
        /// A null input gives an empty list rather than null.
        /// </summary>
        private List<EntitlementDataContract> GetEntitlementsContracts(List<SiteEntitlements> siteEntitlementses, List<Site> sites) {
            List<EntitlementDataContract> entitlementsDataContracts = new List<EntitlementDataContract>();

            if (siteEntitlementses == null) {
                return entitlementsDataContracts;
            }

            siteEntitlementses = siteEntitlementses.ToList(); // Copy the list so as to not mess with the main list
            siteEntitlementses.Sort();
            // Find returns null when no site has that name, and ?.Connected == true then evaluates
            // to false, so entitlements of unknown or disconnected sites are skipped.
            foreach (SiteEntitlements siteEntitlements in siteEntitlementses.Where(siteEnt => sites.Find(site => site.Name == siteEnt.Name)?.Connected == true)) {
                siteEntitlements.Entitlements.Sort();
                // ToList takes a snapshot, so the loop iterates over a copy of the entitlement
                // list.
                foreach (Entitlement entitlement in siteEntitlements.Entitlements.ToList()) {
                    entitlementsDataContracts.Add(new EntitlementDataContract {
                        Name = entitlement.Name,
                        Site = siteEntitlements.Name,
                        Actions = entitlement.Actions.Select(action => new EntitlementActionDataContract {
                            Action = action.Action,
                            Hosts = action.Hosts,
                            Ports = action.Ports,
                            Subtype = action.Subtype,
                            Types = action.Types
                        }).ToList(),
                        Conditions = entitlement.Conditions
                    });
                }
            }

            return entitlementsDataContracts;
        }

        public ConnectedDataContract GetContract(ModelData model) {
            List<SitesDataContract> sites = model.Sites
                .Select(site => new SitesDataContract {
                    Name = site.Name,
                    Connected = site.Connected,
                    ShortName = site.ShortName,
                    Description = site.Description,
                    Gateway = site.Gateway,
                    EntitlementCount = site.EntitlementCount
                })
                .ToList();

            List<UserActionDataContract> userActions = GetUserActionContracts(model.UserActions);

            // A null AppShortcuts list leaves shortcuts null rather than empty, and a shortcut
            // with null Remedies gets null Remedies in the contract.
            List<AppShortcutContract>
                shortcuts = model.AppShortcuts?.Select(shortcut => new AppShortcutContract {
                        Id = shortcut.Id,
                        Name = shortcut.Name,
                        Description = shortcut.Description,
                        BlockedDescription = shortcut.BlockedDescription,
                        SiteName = shortcut.SiteName,
                        SiteShortName = shortcut.SiteShortName,
                        EntitlementName = shortcut.EntitlementName,
                        Uri = shortcut.Uri,
                        ColorCode = shortcut.IconColor,
                        IsAvailable = shortcut.IsAvailable,
                        IsConnecting = !shortcut.IsConnected,
                        Remedies = shortcut.Remedies
                            ?.Select(remedy => new AppShortcutRemedyContract {
                                Name = remedy.Params.Properties.DisplayName,
                                Type = remedy.Type,
                                Active = remedy.Active
                            })
                            .ToList()
                    })
                    .ToList();

            List<EntitlementDataContract> entitlementsDataContract = GetEntitlementsContracts(model.SiteEntitlements, model.Sites);

            // Setup is rebuilt from the action center on every call rather than taken from the
            // model.
            return new ConnectedDataContract {
                Sites = sites,
                UserActions = userActions,
                AppShortcuts = shortcuts,
                Entitlements = entitlementsDataContract,
                Setup = EmpowerOutgoingContractLogic.CreateSetupContract(_empowerActionCenter),
            };
        }
    }
}
