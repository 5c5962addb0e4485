/*
 * Builds the data contract for the connected view from the model. Sites are copied and sorted.
 * User actions are turned into contracts, keeping only the prioritized ones when any exist. App
 * shortcuts are mapped, grouped by Id and cut down to one per Id. The setup contract comes from
 * the shared setup logic. Building an action's contract also clears that action's ShowFullscreen
 * flag, so a fullscreen request goes out in only the first contract built for it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Vpn;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.View.Data
{
    public class ConnectedView
    {
        private readonly Setup _setup;

        public ConnectedView(Setup setup)
        {
            _setup = setup;
        }

        /// <summary>
        /// Copies the fields common to every action, then adds type-specific fields through pattern
        /// matches. Fields that no match sets keep their contract defaults. The method also changes
        /// the action it is given.
        /// </summary>
        private UserActionDataContract CreateContract(IUserAction action)
        {
            UserActionDataContract contract = new UserActionDataContract
            {
                Type = action.Type,
                Message = action.Message,
                Source = action.Source,
                Error = GetExternalError(action),
                Id = action.Id,
                Processing = action.Processing,
                Dismissable = action.Dismissable,
                Success = action.ShowSuccessfulCheck,
                Initializing = action.Initializing,
                Show = action.ShowFullscreen,
                NotSupported = action.NotSupported,
                GroupIds = action.GroupIds
            };
            // Set to false so the show flag is only true once.
            action.ShowFullscreen = false;

            // ProviderName is filled only for SAML renewal, OIDC renewal and external password
            // actions.
            if (action is RenewSamlTokenAction samlAction)
            {
                contract.ProviderName = samlAction.Name;
            }
            if (action is RenewOidcTokenAction oidcAction)
            {
                contract.ProviderName = oidcAction.Name;
            }
            if (action is EnterPasswordExternalAction enterPasswordExternalAction)
            {
                contract.ProviderName = enterPasswordExternalAction.Name;
            }

            if (action is OtpAction otpAction)
            {
                contract.NotSupported = otpAction.NotSupported;

                contract.IsRenewal = otpAction.IsRenewal;
                // Barcode, secret, URL and input type are copied only for OTP actions that are
                // neither FIDO2 nor push. For those two kinds the fields stay unset. A null or
                // empty InputType becomes "Masked".
                if (!otpAction.IsFido2 && !otpAction.IsPush)
                {
                    contract.Barcode = otpAction.Barcode;
                    contract.Secret = otpAction.Secret;
                    contract.OtpUrl = otpAction.OtpUrl;
                    contract.InputType = string.IsNullOrEmpty(otpAction.InputType) ? "Masked" : otpAction.InputType;
                }
            }

            if (action is NewClientUpdateAction newClientAction)
            {
                contract.IsDownloading = newClientAction.IsDownloading;
                contract.IsInformed = newClientAction.IsInformed;
                contract.UpdateLink = newClientAction.UpdateLink;
                contract.IsUpgradableGnomeSoftware = newClientAction.IsUpgradableGnomeSoftware;
            }

            if (action is PasswordExpirationAction passwordExpiration)
            {
                // The value is a whole number of days, rounded up and never negative. An expiry
                // 2.3 days ahead gives Ceiling 3, so "3". An expiry already past gives a negative
                // count, which Math.Max turns into "0".
                if (DateTime.TryParse(passwordExpiration.ExpirationTimestamp, null, DateTimeStyles.RoundtripKind, out var date))
                {
                    var days = Math.Ceiling((date - DateTime.Now).TotalDays);
                    contract.ExpirationDays = Math.Max(days, 0).ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    // If parsing fails, ExpirationDays stays unset and the contract is still
                    // returned.
                    Log.Error("Could not parse datetime: " + passwordExpiration.ExpirationTimestamp);
                }
            }
            return contract;
        }
        
        /// <summary>
        /// If any action is prioritized, only those are returned. For example, 3 actions with 1
        /// prioritized give a list of one. CreateContract runs only on the actions selected, so
        /// unselected actions keep their ShowFullscreen flag for a later call. With no prioritized
        /// actions, every action is converted.
        /// </summary>
        private List<UserActionDataContract> GetUserActionContracts(IReadOnlyCollection<IUserAction> userActions)
        {
            List<UserActionDataContract> contracts = userActions
                .Where(action => action.Prioritized)
                .Select(CreateContract)
                .ToList();
            return contracts.Count > 0 ? contracts : userActions.Select(CreateContract).ToList();
        }
        
        public ConnectedDataContract GetContract(ModelData model)
        {
            // Sorting puts disconnected sites first, because false orders before true. Within each
            // group, sites are ordered by name, ignoring case.
            var sites = model.Sites
                .Select(site => new SitesDataContract
                {
                    Name = site.Name, Connected = site.Connected, Description = site.Description,
                    Gateway = site.Gateway, TrafficMode = site.TrafficMode,
                    EntitlementCount = site.EntitlementCount
                })
                .OrderBy(x => x.Connected)
                .ThenBy(x => x.Name, StringComparer.InvariantCultureIgnoreCase)
                .ToList();
            
            // Collects every entitlement, across all sites, that names a primary site. Shortcuts
            // look these up to report where an entitlement mainly lives.
            List<Entitlement> fallbackEntitlements = model.SiteEntitlements.SelectMany(x => x.Entitlements)
                .Where(x => !string.IsNullOrEmpty(x.PrimarySite))
                .ToList();

            var userActions = GetUserActionContracts(model.UserActions);
            // Because of the null-conditional, the whole chain gives null when the model has no
            // shortcut list. IsConnecting is the inverse of IsConnected. PrimarySiteName is the
            // primary site of the first entitlement with the same name whose primary site differs
            // from the shortcut's own site, or null if there is none.
            var appShortcuts = model.AppShortcuts?.Select(shortcut =>
                {
                    return new AppShortcutContract
                    {
                        Id = shortcut.Id,
                        Name = shortcut.Name,
                        GroupName = shortcut.GroupName,
                        Description = shortcut.Description,
                        BlockedDescription = shortcut.BlockedDescription,
                        SiteName = shortcut.SiteName,
                        EntitlementName = shortcut.EntitlementName,
                        Uri = shortcut.Uri,
                        ColorCode = shortcut.IconColor,
                        IsAvailable = shortcut.IsAvailable,
                        IsConnecting = !shortcut.IsConnected,
                        PrimarySiteName = fallbackEntitlements.FirstOrDefault(entitlement => entitlement.Name == shortcut.EntitlementName && entitlement.PrimarySite != shortcut.SiteName)?.PrimarySite,
                        Remedies = shortcut.Remedies?.Select(remedy => new AppShortcutRemedyContract
                        {
                            Name = remedy.Params.Properties.DisplayName, Type = remedy.Type,
                            Active = remedy.Active, GroupId = remedy.GroupId
                        }).ToList()
                    };
                })
                .GroupBy(x => x.Id)
                .Select(RemoveDuplicates)
                .ToList();

            return new ConnectedDataContract
            {
                Sites = sites,
                UserActions = userActions,
                AppShortcuts = appShortcuts,
                Setup = EmpowerOutgoingContractLogic.CreateSetupContract(_setup, model)
            };
        }

        /// <summary>
        /// Picks one shortcut per Id, trying each rule in turn. First, a group of one is used as
        /// is. Next, the only connected entry is used. Next, the only entry whose SiteName is some
        /// entry's PrimarySiteName is used. Otherwise the first entry is used. For example, "a" at
        /// S1 and at S2, both connected, with the S2 entry pointing to primary site S1: the second
        /// rule finds two and moves on, and the third picks the S1 entry.
        /// </summary>
        private static AppShortcutContract RemoveDuplicates(IGrouping<string, AppShortcutContract> appShortcuts)
        {
            return GetIfSingle(appShortcuts.Select(x => x)) ?? 
                   GetIfSingle(appShortcuts.Where(x => !x.IsConnecting)) ?? 
                   GetIfSingle(appShortcuts.Where(x => appShortcuts.Any(other => other.PrimarySiteName == x.SiteName))) ?? 
                   appShortcuts.First();
        }

        /// <summary>
        /// Gives null for both zero and several elements, so the caller falls through to its next
        /// rule.
        /// </summary>
        private static AppShortcutContract GetIfSingle(IEnumerable<AppShortcutContract> appShortcuts)
        {
            var selection = appShortcuts.ToList();
            return selection.Count == 1 ? selection.First() : null;
        }

        /// <summary>
        /// Gives null when the action has no error message. Otherwise it copies the code and the
        /// text.
        /// </summary>
        private static ErrorContract GetExternalError(IUserAction userAction)
        {
            return userAction.ErrorMessage == null ? null : new ErrorContract{ Code = userAction.ErrorMessage.Code, Message = userAction.ErrorMessage.Message };
        }
    }
}
