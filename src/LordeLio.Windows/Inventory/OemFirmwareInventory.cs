/*
 * Builds a read-only picture of the machine's firmware through WMI and turns it into display rows
 * plus the readings behind them. Collect maps the manufacturer to a vendor key with NormalizeOem,
 * queries that vendor's WMI classes through ReadSettings, and pools the results as FirmwareSetting
 * records. From that pool it derives the admin password state and a persistence-agent entry, adds
 * AC power, TPM and virtualization readings taken through ReadRows, and asks CanDisableSecureBoot
 * whether a Secure Boot change may be offered. Each WMI read turns its failures into a fallback
 * string or an empty list, so a missing or failing provider only changes the text shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using LordeLio.Core.Inventory;

namespace LordeLio.Windows.Inventory;

/// <summary>
/// One reading from a vendor class: Source is the label passed to ReadSettings, PossibleValues
/// stays blank when the class exposes none, and ReadOnly is true only for a boxed boolean true.
/// </summary>
internal sealed record FirmwareSetting(
    string Name,
    string Value,
    string Source,
    string PossibleValues = "",
    bool ReadOnly = false);

/// <summary>
/// Values are the rows the firmware section shows; the rest are the readings they came from.
/// </summary>
internal sealed record OemFirmwareSnapshot(
    IReadOnlyList<InventoryValue> Values,
    string Oem,
    string Provider,
    string PasswordState,
    string AcPower,
    bool SecureBootActionSupported,
    string ActionDetail);

internal static class OemFirmwareInventory
{
    /// <summary>
    /// The vendor key picks which classes are read; every later step works on the pooled settings,
    /// so a vendor with no readable classes still yields a full set of rows built from fallback
    /// text.
    /// </summary>
    public static OemFirmwareSnapshot Collect(string manufacturer)
    {
        var oem = NormalizeOem(manufacturer);
        var settings = new List<FirmwareSetting>();
        var provider = "OEM BIOS provider not available";
        if (oem == "Dell")
        {
            // All eight reads share one namespace. A class that does not exist on the machine
            // fails inside ReadSettings and adds nothing, so both class naming schemes can be
            // tried one after another.
            settings.AddRange(ReadSettings(
                "root\\dcim\\sysman\\biosattributes", "EnumerationAttribute", "Dell BIOS Provider"));
            settings.AddRange(ReadSettings(
                "root\\dcim\\sysman\\biosattributes", "StringAttribute", "Dell BIOS Provider"));
            settings.AddRange(ReadSettings(
                "root\\dcim\\sysman\\biosattributes", "IntegerAttribute", "Dell BIOS Provider"));
            settings.AddRange(ReadSettings(
                "root\\dcim\\sysman\\biosattributes", "PasswordObject", "Dell BIOS Provider"));
            settings.AddRange(ReadSettings(
                "root\\dcim\\sysman\\biosattributes", "DCIM_BIOSEnumeration", "Dell BIOS Provider"));
            settings.AddRange(ReadSettings(
                "root\\dcim\\sysman\\biosattributes", "DCIM_BIOSString", "Dell BIOS Provider"));
            settings.AddRange(ReadSettings(
                "root\\dcim\\sysman\\biosattributes", "DCIM_BIOSInteger", "Dell BIOS Provider"));
            settings.AddRange(ReadSettings(
                "root\\dcim\\sysman\\biosattributes", "DCIM_BIOSPassword", "Dell BIOS Provider"));
            // With no rows from any class, the provider text comes from a file check for the
            // command-line tool instead.
            provider = settings.Count > 0 ? "Dell BIOS Provider available" : DellToolStatus();
        }
        else if (oem == "HP")
        {
            settings.AddRange(ReadSettings("root\\HP\\InstrumentedBIOS", "HP_BIOSSetting", "HP BIOS WMI"));
            provider = settings.Count > 0 ? "HP BIOS WMI available" : "HP BIOS WMI not available";
        }
        else if (oem == "Lenovo")
        {
            settings.AddRange(ReadSettings("root\\wmi", "Lenovo_BiosSetting", "Lenovo BIOS WMI"));
            settings.AddRange(ReadSettings("root\\wmi", "Lenovo_BiosPasswordSettings", "Lenovo BIOS WMI"));
            provider = settings.Count > 0 ? "Lenovo BIOS WMI available" : "Lenovo BIOS WMI not available";
        }
        else if (oem == "Microsoft Surface")
        {
            // No classes are read for this key, so settings stays empty and the password state
            // reads as unknown.
            provider = "Surface UEFI; SEMM/DFCI required for managed changes";
        }

        var passwordState = PasswordState(settings);
        var acPower = AcPowerState();
        // Takes the first setting, in class read order, whose name or value contains any of these
        // terms.
        var absolute = FindSetting(settings, "absolute", "computrace", "lojack", "persistence");
        var supported = CanDisableSecureBoot(oem, provider, passwordState, acPower);
        var actionDetail = SecureBootActionDetail(oem, provider, passwordState, acPower, supported);
        // Good requires "available" without "not available", so the Dell fallback "…not available"
        // stays Normal.
        var values = new List<InventoryValue>
        {
            Value("OEM firmware interface", provider,
                provider.Contains("available", StringComparison.OrdinalIgnoreCase) &&
                    !provider.Contains("not available", StringComparison.OrdinalIgnoreCase)
                    ? InventoryValueState.Good : InventoryValueState.Normal),
            Value("BIOS admin password", passwordState,
                passwordState == "Set" ? InventoryValueState.Warning : InventoryValueState.Normal),
            Value("Absolute / Computrace",
                absolute is null ? "Unknown / not exposed" : $"{absolute.Name}: {absolute.Value}"),
            Value("TPM", TpmState()),
            Value("Virtualization", VirtualizationState()),
            Value("AC power", acPower, acPower == "No" ? InventoryValueState.Warning : InventoryValueState.Normal),
            Value("Readable OEM settings", settings.Count.ToString(CultureInfo.InvariantCulture)),
            Value("Secure Boot action",
                supported ? "Available with confirmation" : "Unavailable",
                supported ? InventoryValueState.Good : InventoryValueState.Normal),
            Value("Action detail", actionDetail)
        };

        // Only the first setting of each name is kept, compared without case, so a name found in
        // two classes shows the one read earlier; after that at most 24 rows are added.
        foreach (var setting in settings
            .Where(IsKeySetting)
            .GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Take(24))
        {
            // Example: value "Enabled" with choices "Enabled, Disabled" on a read-only setting
            // shows "Enabled (Choices: Enabled, Disabled) (Read only)".
            var displayValue = setting.Value;
            if (!string.IsNullOrWhiteSpace(setting.PossibleValues))
            {
                displayValue += $" (Choices: {setting.PossibleValues})";
            }
            if (setting.ReadOnly)
            {
                displayValue += " (Read only)";
            }
            values.Add(Value($"BIOS: {setting.Name}", displayValue));
        }

        return new OemFirmwareSnapshot(
            values, oem, provider, passwordState, acPower, supported, actionDetail);
    }

    /// <summary>
    /// The checks run in order, so a string containing both a first-branch name and a later one
    /// resolves to the first. manufacturer must not be null, because the first Contains call would
    /// throw on it.
    /// </summary>
    internal static string NormalizeOem(string manufacturer)
    {
        if (manufacturer.Contains("Dell", StringComparison.OrdinalIgnoreCase)) { return "Dell"; }
        // The long name matches anywhere in the string, but the two-letter short form matches only
        // as the whole string.
        if (manufacturer.Contains("Hewlett", StringComparison.OrdinalIgnoreCase) ||
            manufacturer.Equals("HP", StringComparison.OrdinalIgnoreCase))
        {
            return "HP";
        }
        if (manufacturer.Contains("Lenovo", StringComparison.OrdinalIgnoreCase)) { return "Lenovo"; }
        if (manufacturer.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) ||
            manufacturer.Contains("Surface", StringComparison.OrdinalIgnoreCase))
        {
            return "Microsoft Surface";
        }
        // An unrecognized name comes back trimmed, and Collect has no branch for it, so the
        // provider keeps its default text.
        return string.IsNullOrWhiteSpace(manufacturer) ? "Generic" : manufacturer.Trim();
    }

    internal static string PasswordState(IEnumerable<FirmwareSetting> settings)
    {
        // Matches on the name and value together, so a setting qualifies when either one mentions
        // a password kind.
        var passwordSettings = settings
            .Where(item => ContainsAny(
                $"{item.Name} {item.Value}",
                "admin password", "setup password", "supervisor password", "bios password"))
            .ToArray();
        if (passwordSettings.Length == 0) { return "Unknown / not exposed"; }

        var text = string.Join(" ", passwordSettings.Select(item => item.Value));
        // Negative words are checked before positive ones because "set" is a substring of "not
        // set"; example: "Not Set" returns "Not set" here and never reaches the later check.
        if (ContainsAny(text, "not set", "disabled", "clear", "none", "false") ||
            text.Trim() == "0")
        {
            return "Not set";
        }
        // Handles a single number such as "2", which becomes "Set"; several joined values like "0
        // 1" fail to parse and fall through.
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numeric))
        {
            return numeric == 0 ? "Not set" : "Set";
        }
        // Text matching no word is returned as it stands, so "0 1" would be shown verbatim.
        return ContainsAny(text, "set", "enabled", "installed", "true", "present") || text.Trim() == "1"
            ? "Set"
            : text;
    }

    internal static bool CanDisableSecureBoot(
        string oem, string provider, string passwordState, string acPower)
    {
        // A set password and AC power that is missing or unknown each block the action before the
        // vendor is looked at.
        if (passwordState == "Set" || acPower is "No" or "Unknown") { return false; }
        // Each vendor qualifies only on its exact provider text or tool name; any other key,
        // including the generic one, is never supported.
        return oem switch
        {
            "Dell" => provider.Contains("Command Configure", StringComparison.OrdinalIgnoreCase),
            "HP" => provider.Equals("HP BIOS WMI available", StringComparison.OrdinalIgnoreCase),
            "Lenovo" => provider.Equals("Lenovo BIOS WMI available", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    private static string SecureBootActionDetail(
        string oem, string provider, string passwordState, string acPower, bool available)
    {
        // The checks follow the same order as CanDisableSecureBoot, so the detail names the first
        // blocking reason.
        if (available) { return $"Supported through {provider}; technician confirmation, reboot, and verification are required."; }
        if (passwordState == "Set") { return "A BIOS password is set. No unattended firmware change will be attempted."; }
        if (acPower is "No" or "Unknown") { return "Connect AC power before changing firmware settings."; }
        return oem == "Microsoft Surface"
            ? "Use an authorized SEMM or DFCI profile for Surface UEFI changes."
            : $"{provider}. Read-only firmware collection remains available.";
    }

    /// <summary>
    /// Any failure while connecting, querying or reading discards the whole class and returns an
    /// empty list, so rows read before the failure are dropped too.
    /// </summary>
    private static IReadOnlyList<FirmwareSetting> ReadSettings(
        string managementNamespace, string className, string source)
    {
        try
        {
            // Fully qualified to avoid the System.IO type of the same name; forward-only
            // enumeration with a two-second wait per item.
            var options = new System.Management.EnumerationOptions
            {
                ReturnImmediately = true,
                Rewindable = false,
                Timeout = TimeSpan.FromSeconds(2)
            };
            // The dot host addresses the local machine, giving a path such as \\.\root\wmi.
            var scope = new ManagementScope($"\\\\.\\{managementNamespace}");
            scope.Connect();
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(
                $"SELECT * FROM {className}"), options);
            using var collection = searcher.Get();
            var results = new List<FirmwareSetting>();
            foreach (var item in collection)
            {
                // Property names are looked up without case, because vendors differ in
                // capitalization.
                var values = item.Properties.Cast<PropertyData>().ToDictionary(
                    property => property.Name,
                    property => property.Value,
                    StringComparer.OrdinalIgnoreCase);
                // Each vendor names its fields differently, so the first non-blank candidate in
                // this order wins.
                var name = First(values, "AttributeName", "Name", "InstanceName", "ElementName");
                var value = First(values, "CurrentValue", "Value", "CurrentSetting", "IsSet", "PasswordState");
                // This class packs the name before the first comma: "Alpha,Beta,Gamma" gives name
                // "Alpha" when no name field was found, and value "Beta,Gamma".
                if (className == "Lenovo_BiosSetting" && !string.IsNullOrWhiteSpace(value))
                {
                    var pieces = value.Split(',', 2);
                    name = string.IsNullOrWhiteSpace(name) ? pieces[0].Trim() : name;
                    value = pieces.Length > 1 ? pieces[1].Trim() : value;
                }
                if (className == "Lenovo_BiosPasswordSettings" && string.IsNullOrWhiteSpace(name))
                {
                    name = "BIOS Password State";
                }
                var possibleValues = First(values, "PossibleValue", "PossibleValues");
                var readOnlyValue = values.GetValueOrDefault("IsReadOnly") ?? values.GetValueOrDefault("ReadOnly");
                var readOnly = readOnlyValue is bool typed && typed;
                // Rows with both name and value blank are skipped.
                if (!string.IsNullOrWhiteSpace(name) || !string.IsNullOrWhiteSpace(value))
                {
                    results.Add(new FirmwareSetting(name, value, source, possibleValues, readOnly));
                }
                item.Dispose();
            }
            return results;
        }
        catch
        {
            return Array.Empty<FirmwareSetting>();
        }
    }

    private static string DellToolStatus()
    {
        var paths = new[]
        {
            @"C:\Program Files\Dell\Command Configure\X86_64\cctk.exe",
            @"C:\Program Files (x86)\Dell\Command Configure\X86_64\cctk.exe",
            @"C:\Program Files\Dell\Command Configure\cctk.exe"
        };
        // Any one of the three install paths existing is enough.
        return paths.Any(File.Exists)
            ? "Dell Command Configure available"
            : "Dell BIOS Provider and Command Configure not available";
    }

    private static string AcPowerState()
    {
        try
        {
            var battery = ReadRows("root\\CIMV2", "SELECT BatteryStatus FROM Win32_Battery");
            // With no battery rows the machine is taken to be on mains power.
            if (battery.Count == 0) { return "Yes (desktop / no battery)"; }
            // Only the first battery is read. A missing status becomes 0, which is outside the
            // accepted set and therefore reads as "No".
            var status = Convert.ToInt32(battery[0].GetValueOrDefault("BatteryStatus") ?? 0, CultureInfo.InvariantCulture);
            return status is 2 or 3 or 6 or 7 or 8 or 9 or 11 ? "Yes" : "No";
        }
        catch
        {
            return "Unknown";
        }
    }

    private static string TpmState()
    {
        try
        {
            var rows = ReadRows("root\\cimv2\\security\\microsofttpm",
                "SELECT SpecVersion, IsEnabled_InitialValue, IsActivated_InitialValue FROM Win32_Tpm");
            if (rows.Count == 0) { return "Not detected"; }
            var row = rows[0];
            var spec = Convert.ToString(row.GetValueOrDefault("SpecVersion"),
                CultureInfo.InvariantCulture)?.Trim();
            // Only a boxed true counts; a null or missing flag reads as disabled or not activated.
            var enabled = row.GetValueOrDefault("IsEnabled_InitialValue") is true ? "Enabled" : "Disabled";
            var activated = row.GetValueOrDefault("IsActivated_InitialValue") is true ? "activated" : "not activated";
            return $"TPM {spec} - {enabled}, {activated}";
        }
        catch
        {
            return "Not exposed";
        }
    }

    private static string VirtualizationState()
    {
        try
        {
            var rows = ReadRows("root\\CIMV2",
                "SELECT VirtualizationFirmwareEnabled, VMMonitorModeExtensions FROM Win32_Processor");
            if (rows.Count == 0) { return "Not exposed"; }
            var value = rows[0].GetValueOrDefault("VirtualizationFirmwareEnabled");
            if (value is true) { return "Enabled in firmware"; }
            // A null or non-boolean value, like any exception, falls through to the unknown text.
            if (value is false) { return "Disabled in firmware"; }
        }
        catch { }
        return "Unknown / not exposed";
    }

    /// <summary>
    /// Unlike ReadSettings this lets failures propagate, so each caller wraps it in its own try
    /// block and chooses its own fallback text.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, object?>> ReadRows(string managementNamespace, string query)
    {
        var options = new System.Management.EnumerationOptions
        {
            ReturnImmediately = true,
            Rewindable = false,
            Timeout = TimeSpan.FromSeconds(2)
        };
        var scope = new ManagementScope($"\\\\.\\{managementNamespace}");
        scope.Connect();
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query), options);
        using var collection = searcher.Get();
        var rows = new List<Dictionary<string, object?>>();
        foreach (var item in collection)
        {
            rows.Add(item.Properties.Cast<PropertyData>().ToDictionary(
                property => property.Name, property => property.Value, StringComparer.OrdinalIgnoreCase));
            item.Dispose();
        }
        return rows;
    }

    /// <summary>
    /// Matched as case-insensitive substrings of name plus value, so short terms such as "ptt" or
    /// "uefi" also match inside longer words.
    /// </summary>
    private static readonly string[] KeySettingTerms =
    {
        "secure boot", "secureboot", "absolute", "computrace", "lojack", "persistence",
        "admin password", "setup password", "supervisor password", "bios password",
        "tpm", "trusted platform", "ptt", "virtualization", "vt-x", "vtd", "vt-d",
        "boot mode", "uefi", "legacy", "thunderbolt", "wireless", "wlan", "camera",
        "fingerprint", "asset tag", "ownership"
    };

    private static FirmwareSetting? FindSetting(
        IEnumerable<FirmwareSetting> settings, params string[] terms) =>
        settings.FirstOrDefault(item => ContainsAny($"{item.Name} {item.Value}", terms));

    private static bool IsKeySetting(FirmwareSetting setting) =>
        ContainsAny($"{setting.Name} {setting.Value}", KeySettingTerms);

    private static bool ContainsAny(string value, params string[] terms) =>
        terms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));

    private static string First(
        IReadOnlyDictionary<string, object?> values,
        params string[] names)
    {
        // An array of strings, as vendors give the possible values, reads as its items joined
        // with ", ".
        foreach (var name in names)
        {
            var raw = values.GetValueOrDefault(name);
            // Other values go through invariant conversion, so a boolean true becomes "True" and
            // null becomes empty.
            var value = (raw is string[] items ? string.Join(", ", items) : Convert.ToString(raw, CultureInfo.InvariantCulture))?.Trim();
            if (!string.IsNullOrWhiteSpace(value)) { return value; }
        }
        return string.Empty;
    }

    /// <summary>
    /// A blank value is shown as "Not reported" so no row is ever empty.
    /// </summary>
    private static InventoryValue Value(
        string label, string value, InventoryValueState state = InventoryValueState.Normal) =>
        new(label, string.IsNullOrWhiteSpace(value) ? "Not reported" : value, state);
}
