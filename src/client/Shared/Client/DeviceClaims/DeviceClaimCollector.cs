/*
 * Builds the device claims a client reports. GetSystemClaims starts from the provider's custom
 * claims, merges environment-variable claims for service client types, then writes a fixed set of
 * system values over them, so a built-in key replaces a custom or environment claim of the same
 * name. GetOnDemandClaimValue maps a command name to one provider call, and RenewAndMigrateClaims
 * wraps fresh system claims in a new token and carries a few keys over from the old one. The
 * network helpers filter interfaces and addresses and return deduplicated lists, logging network
 * errors instead of throwing.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.DeviceClaims;

public static class DeviceClaimCollector
{
    /// <summary>
    /// Only these three client types count as services, and only they get environment-variable
    /// claims merged in GetSystemClaims.
    /// </summary>
    public static bool IsServiceType(this ClientType clientType) => clientType switch
    {
        ClientType.MonitorApp => true,
        ClientType.MonitorService => true,
        ClientType.DaemonService => true,
        _ => false
    };

    /// <summary>
    /// Keys written by GetSystemClaims after custom and environment claims, so they take precedence
    /// over entries with the same name.
    /// </summary>
    private const string NameAdminClaim = "isUserAdmin";
    private const string NameClientVersion = "clientVersion";
    private const string NameOs = "os";
    private const string NameLocale = "language";
    private const string NameFirewallEnabled = "isFirewallEnabled";
    private const string NameMacAddresses = "macAddresses";
    private const string NameDnsSuffixes = "dnsSuffixes";
    private const string NameClientIps = "clientIPs";
    private const string NameMultiUser = "isMultiUser";
    private const string NameIsAlwaysOn = "isAlwaysOn";
    private const string NameClientType = "clientType";

    /// <summary>
    /// Environment variables whose names start with this value become claims, with the prefix
    /// removed from the claim key.
    /// </summary>
    public static string ClaimPrefix = "EVSATIX_CLAIM_";

    /// <summary>
    /// This key is added only when the provider reports a non-empty user, so the claim may be
    /// missing entirely.
    /// </summary>
    public static string CurrentUser = "currentUser";
    
    public static ComparableDictionary GetSystemClaims(this ISystemInformationProvider systemInformationProvider,
        ClientType clientType)
    {
        // The dictionary the provider returns is written into directly here and is not copied;
        // null starts an empty one.
        Dictionary<string, object> claims = systemInformationProvider.GetCustomClaims() ?? new Dictionary<string, object>();

        if (clientType.IsServiceType())
        {
            var environmentVariables = GetEnvironmentVariableClaims();
            foreach (var (key, value) in environmentVariables)
            {
                // The indexer replaces any custom claim with the same key rather than throwing on
                // a duplicate.
                claims[key] = value;
            }
        }

        bool isAdmin = systemInformationProvider.IsAdmin();
        claims[NameAdminClaim] = isAdmin;
        string version = systemInformationProvider.GetClientVersion();
        claims[NameClientVersion] = version;
        Os os = systemInformationProvider.OsInformation;
        claims[NameOs] = os;
        string locale = systemInformationProvider.GetLocale();
        claims[NameLocale] = locale;
        bool isFirewallEnabled = systemInformationProvider.IsFirewallEnabled();
        claims[NameFirewallEnabled] = isFirewallEnabled;
        var macAddress = systemInformationProvider.GetFilteredMacAddresses();
        claims[NameMacAddresses] = macAddress;
        // Only the DNS suffix lookup is guarded: on failure the key is left out and collection
        // goes on, while exceptions from the other provider calls reach the caller.
        try
        {
            var dnsSuffix = new ComparableList(systemInformationProvider.GetFilteredDnsSuffixes());
            claims[NameDnsSuffixes] = dnsSuffix;
        }
        catch (Exception e)
        {
            Log.Warn("Failed to collect DNS suffixes: " + e.Message );
        }

        claims[NameMultiUser] = systemInformationProvider.IsMultiUser();
        claims[NameIsAlwaysOn] = systemInformationProvider.IsAlwaysOn();
        // Launcher clients report an empty IP list rather than scanning network interfaces.
        var clientIps = clientType is ClientType.WindowsLauncher or ClientType.LinuxLauncher
            ? new ComparableList() : GetClientIps();
        claims[NameClientIps] = clientIps;
        // Stored as the lowercased enum name, e.g. ClientType.MonitorService becomes
        // "monitorservice".
        claims[NameClientType] = clientType.ToString().ToLower();

        string? currentUser = systemInformationProvider.GetCurrentUser();
        if (!string.IsNullOrEmpty(currentUser))
        {
            claims[CurrentUser] = currentUser;
        }

        return new ComparableDictionary(claims);
    }

    public static object? GetOnDemandClaimValue(this IOnDemandClaimProvider onDemandClaimProvider,
        OnDemandClaimContract onDemandClaim)
    {
        // A failing provider call or a parameter lookup that throws is logged as a warning and
        // turned into a null result, not an exception.
        try
        {
            // Command names match exactly and case-sensitively; an unknown command falls through
            // to the null return.
            switch (onDemandClaim.Command)
            {
                case "regExists":
                    return onDemandClaimProvider.RegExists(onDemandClaim.Parameters["path"]);
                case "regQuery":
                    return onDemandClaimProvider.RegQuery(onDemandClaim.Parameters["path"]);
                case "fileExists":
                    return onDemandClaimProvider.FileExists(onDemandClaim.Parameters["path"]);
                case "fileCreated":
                    return onDemandClaimProvider.FileCreated(onDemandClaim.Parameters["path"]);
                case "fileUpdated":
                    return onDemandClaimProvider.FileUpdated(onDemandClaim.Parameters["path"]);
                case "fileVersion":
                    return onDemandClaimProvider.FileVersion(onDemandClaim.Parameters["path"]);
                case "fileSize":
                    return onDemandClaimProvider.FileSize(onDemandClaim.Parameters["path"]);
                case "fileSha512":
                    return onDemandClaimProvider.FileSHA512(onDemandClaim.Parameters["path"]);
                case "processList":
                    // Process names are deduplicated before wrapping; the service list is returned
                    // as the provider gives it.
                    return new ComparableList(onDemandClaimProvider.ProcessList().Distinct().ToList());
                case "processRunning":
                    return onDemandClaimProvider.ProcessRunning(onDemandClaim.Parameters["name"]);
                case "serviceList":
                    return onDemandClaimProvider.ServiceList();
                case "serviceRunning":
                    return onDemandClaimProvider.ServiceRunning(onDemandClaim.Parameters["name"]);
            }
        }
        catch (Exception e)
        {
            Log.Warn($"On-demand claim '{onDemandClaim.ClaimName}' " +
                                 $"retrieval failed with error. Reason: {e.Message}");
        }

        return null;
    }
    
    /// <summary>
    /// Keys read from the old token during renewal; currently only "reason".
    /// </summary>
    private static readonly List<string> MigrateKeys = new() { "reason" };
    /// <summary>
    ///  Generates new device claims, preserving all right-hand claims from the previous device claims and
    ///  update over them with the newly collected claims.
    /// </summary>
    public static DeviceClaimsToken RenewAndMigrateClaims(this ISystemInformationProvider systemInformationProvider, 
        DeviceClaimsToken oldToken, ClientType clientType)
    {
        // New system claims are added first and the migrated keys after them; any other claim in
        // the old token is not read and does not reach the new token.
        var token = new DeviceClaimsToken();
        var claims = GetSystemClaims(systemInformationProvider, clientType);
        token.AddClaims(claims);
        foreach (var key in MigrateKeys)
        {
            if (oldToken.Plain.TryGetValue(key, out var claimValue))
            {
                token.AddClaim(key, claimValue);
            }
        }

        return token;
    }

    private static ComparableList GetClientIps()
    {
        var clientIps = new List<string>();
        try
        {
            // Only interfaces that are up are scanned, and Teredo tunnels are skipped by a
            // case-insensitive name check.
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces()
                         .Where(i => i.OperationalStatus == OperationalStatus.Up
                                     && !i.Name.ToLower().Contains("teredo")))
            {
                clientIps.AddRange(
                    networkInterface.GetIPProperties().UnicastAddresses
                        .Where(ipInfo => !ipInfo.Address.IsIPv6LinkLocal 
                                         && !IPAddress.IsLoopback(ipInfo.Address) 
                                         && !ipInfo.Address.ToString().StartsWith("169.254."))
                        .Select(ipInfo => ipInfo.Address.ToString()));
            }
        }
        catch (NetworkInformationException e)
        {
            // Addresses collected before the failure stay in the list and are still returned.
            Log.Warn($"Unable to get client IPs for device claims: {e.GetMessage()}");
        }

        // The same address seen on several interfaces is listed once.
        return new ComparableList(clientIps.Distinct().ToList());
    }
    
    /// <summary>
    /// The optional delegate supplies the interfaces to inspect; when it is null, or it returns
    /// null, the system's interfaces are used.
    /// </summary>
    public static ComparableList GetMacAddresses(Func<IEnumerable<NetworkInterface>>? getNetworkInterfaces = null)
    {
        try
        {
            var networkInterfaces = getNetworkInterfaces?.Invoke() ?? NetworkInterface.GetAllNetworkInterfaces();
            // Interfaces with an empty physical address and loopback interfaces are skipped.
            // Ordering by interface Id gives a stable order, and Distinct keeps the first
            // occurrence of each address.
            var macAddresses = networkInterfaces
                .Where(nic => !string.IsNullOrEmpty(nic.GetPhysicalAddress().ToString()) &&
                              nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .OrderBy(nic => nic.Id)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .Distinct();

            return new ComparableList(macAddresses);
        }
        catch (NetworkInformationException e)
        {
            // On a network information error the claim is an empty list instead of an exception.
            Log.Warn($"Unable to collect Mac address for device claims: {e.GetMessage()}");
            return new ComparableList();
        }
    }
    
    public static IDictionary<string, string> GetEnvironmentVariableClaims()
    {
        var textInfo = CultureInfo.CurrentCulture.TextInfo;
        var envVars = new Dictionary<string, string>();
        foreach (var key in Environment.GetEnvironmentVariables().Keys.Cast<string>())
        {
            if (key.StartsWith(ClaimPrefix))
            {
                // Example: EVSATIX_CLAIM_DEVICE_OWNER is stripped to DEVICE_OWNER and then becomes
                // "device owner".
                var lowercaseEnvVariableName = key[ClaimPrefix.Length..].ToLower().Replace("_", " ");
                // Title-casing gives "Device Owner", and removing the spaces gives "DeviceOwner".
                var titleCase = textInfo.ToTitleCase(lowercaseEnvVariableName).Replace(" ", "");
                // Lowercasing only the first character gives the camelCase key "deviceOwner",
                // whose value is the variable's current value.
                var camelCase = titleCase[0].ToString().ToLower() + titleCase[1..];
                envVars.Add(camelCase, Environment.GetEnvironmentVariable(key));
            }
        }
        return envVars;
    }
}
