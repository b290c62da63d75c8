// Console lines and test hooks of the gateway and VPN driver daemon stand-ins: the control-channel notifications a
// gateway pushes to the sessions of a site (params as ControlChannelClientRpcService reads them) and the driver's
// pause/resume.
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Hosts
{
    public sealed partial class StandIns
    {
        /// <summary>The app-update params of a site: one app per entitlement with app shortcuts, status Available; the
        /// app of remedyEntitlement, when given, with status Remedy and the remedy.</summary>
        public AppsContract Apps(string site, string remedyEntitlement = null, AppRemedyContract remedy = null)
        {
            var entry = Config.FindSite(site) ?? throw new ArgumentException($"Unknown site '{site}'.");
            var apps = entry.Entitlements.Where(entitlement => entitlement.AppShortcuts.Count > 0).ToDictionary(
                entitlement => entitlement.Name,
                entitlement => new AppContract
                {
                    DisplayName = entitlement.DisplayName ?? entitlement.Name,
                    Status = entitlement.Name == remedyEntitlement ? "Remedy" : "Available",
                    AppDatas = entitlement.AppShortcuts.Select(shortcut => new AppDataContract
                    {
                        Name = shortcut.Name, Description = shortcut.Description, Url = shortcut.Url, ColorCode = shortcut.ColorCode
                    }).ToList(),
                    Remedies = entitlement.Name == remedyEntitlement ? new List<AppRemedyContract> { remedy } : null
                });
            if (remedyEntitlement != null && !apps.ContainsKey(remedyEntitlement))
            {
                throw new ArgumentException($"Site '{site}' has no entitlement '{remedyEntitlement}' with app shortcuts.");
            }
            return new AppsContract { Apps = apps };
        }

        private void Record(ControlRequest request)
        {
            lock (_received)
            {
                _received.Add(request);
            }
        }

        private void AddGatewayCommands()
        {
            AddNotification("display-message <site> <message...> — shows a message", (site, words) =>
                new DisplayMessageContract { Message = Rest(words, 0), ActionIdentifier = NewActionId() });
            AddNotification("reason <site> <claimSuffix> <message...> — asks for a reason (claim reason.<claimSuffix>)", (site, words) =>
                new ReasonContract { ClaimSuffix = words[0], Message = Rest(words, 1), ActionIdentifier = NewActionId() });
            AddNotification("otp-authentication <site> <provider> <claimSuffix> <message...> — asks for an OTP of an identity provider",
                (site, words) => new OtpContract
                {
                    ProviderId = ProviderId(words[0]), ClaimSuffix = words[1], Message = Rest(words, 2), ActionIdentifier = NewActionId()
                });
            AddNotification("password-authentication <site> <provider|-> <claimSuffix> <message...> — asks to sign in again",
                (site, words) => new PasswordAuthenticationContract
                {
                    ProviderId = words[0] == "-" ? null : ProviderId(words[0]), ClaimSuffix = words[1], Message = Rest(words, 2),
                    ActionIdentifier = NewActionId()
                });
            AddNotification("token-renewal-notification <site> <secondsLeft> [tokenId] — asks to renew the tokens (default id: the session's claims token)",
                (site, words) => new TokenRenewalNotificationContract { TimeLeft = int.Parse(words[0]), Id = words.ElementAtOrDefault(1) });
            AddNotification("token-revocation <site> <secondsLeft> <reason...> — tells that the session's claims token is revoked",
                (site, words) => new TokenRevocationContract { TimeLeft = int.Parse(words[0]), Reason = Rest(words, 1) });
            AddNotification("session-removed <site> <reason...> — tells that the session was removed (next update-tokens: NoSession)",
                (site, words) => new SessionRemovedContract { Reason = Rest(words, 0) });
            AddNotification("app-update <site> [<entitlement> <DisplayMessage|Reason|OtpAuthentication|PasswordAuthentication> <provider|-> <message...>]" +
                            " — sends the site's apps, the entitlement's with that remedy", (site, words) => words.Length == 0
                ? Apps(site)
                : Apps(site, words[0], new AppRemedyContract
                {
                    Method = words[1], Active = true,
                    Params = new AppRemedyParamsContract
                    {
                        ProviderId = words[2] == "-" ? null : ProviderId(words[2]), ClaimsSuffix = words[0], Message = Rest(words, 3),
                        ActionIdentifier = NewActionId()
                    }
                }));
            AddCommand("pause — the VPN driver tells the client it paused", _ =>
                Driver.Pause() ? "pause sent to the client.\n" : "No client is connected to the VPN driver.\n");
            AddCommand("resume — the VPN driver tells the client it resumed", _ =>
                Driver.Resume() ? "resume sent to the client.\n" : "No client is connected to the VPN driver.\n");
        }

        private void AddNotification(string usage, Func<string, string[], object> parameters)
        {
            var method = usage.Split(' ')[0];
            AddCommand(usage, words =>
            {
                if (Config.FindSite(words[0]) == null)
                {
                    return $"Unknown site '{words[0]}'.\n";
                }
                object named;
                try
                {
                    named = parameters(words[0], words.Skip(1).ToArray());
                }
                catch (ArgumentException e)
                {
                    return e.Message + "\n";
                }
                var reached = Notify(words[0], method, named);
                return reached.Count == 0
                    ? $"No logged-in session at the gateways of {words[0]}; nothing sent.\n"
                    : $"{method} sent to {string.Join(", ", reached)}.\n";
            });
        }

        private string ProviderId(string nameOrId)
        {
            if (Guid.TryParse(nameOrId, out var id))
            {
                return id.ToString();
            }
            return (Config.FindProvider(nameOrId) ?? throw new ArgumentException($"Unknown identity provider '{nameOrId}'.")).Id.ToString();
        }

        /// <summary>The words from index on joined by spaces; at least one word.</summary>
        private static string Rest(string[] words, int index)
        {
            return words[index] + string.Concat(words.Skip(index + 1).Select(word => " " + word));
        }

        private static string NewActionId()
        {
            return Guid.NewGuid().ToString();
        }
    }
}
