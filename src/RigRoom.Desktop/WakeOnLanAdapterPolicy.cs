namespace RigRoom.Desktop;

/// <summary>
/// The advanced network-adapter registry values (keywords under the adapter's class key) that Wake-on-LAN from a
/// powered-off PC needs, by driver provider. Only values the adapter supports are written.
/// </summary>
internal static class WakeOnLanAdapterPolicy
{
    private sealed record Rule(string Name, int Enabled, int? Disabled, bool Wakes);

    // Standard NDIS keywords every provider may expose.
    private static readonly Rule[] Standard =
    {
        new("*WakeOnMagicPacket", 1, 0, true),
        new("*DeviceSleepOnDisconnect", 0, null, false)
    };

    // Realtek: wake from shutdown (S5), keep the link speed, and no power saving that drops the link while off.
    private static readonly Rule[] Realtek =
    {
        new("S5WakeOnLan", 1, 0, true),
        new("WolShutdownLinkSpeed", 2, null, false),
        new("*EEE", 0, null, false),
        new("AdvancedEEE", 0, null, false),
        new("EnableGreenEthernet", 0, null, false),
        new("GigaLite", 0, null, false),
        new("PowerSavingMode", 0, null, false)
    };

    // Intel: PME lets the adapter wake the PC from the powered-off state.
    private static readonly Rule[] Intel =
    {
        new("EnablePME", 1, 0, true),
        new("ULPMode", 0, null, false)
    };

    public static IReadOnlyDictionary<string, int> BuildDesiredValues(
        IReadOnlyCollection<string> supportedSettings, string? providerName, string? driverDescription, bool enabled)
    {
        var supported = new HashSet<string>(supportedSettings, StringComparer.OrdinalIgnoreCase);
        var rules = RulesFor(providerName, driverDescription).Where(rule => supported.Contains(rule.Name)).ToArray();
        var values = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (!rules.Any(rule => rule.Wakes))
        {
            return values;
        }

        foreach (var rule in rules)
        {
            if (enabled)
            {
                values[rule.Name] = rule.Enabled;
            }
            else if (rule.Disabled is { } disabled)
            {
                values[rule.Name] = disabled;
            }
        }

        return values;
    }

    public static bool IsConfigured(IReadOnlyDictionary<string, int?> currentValues, string? providerName, string? driverDescription)
    {
        var desired = BuildDesiredValues(currentValues.Keys.ToArray(), providerName, driverDescription, enabled: true);
        return desired.Count > 0 && desired.All(item =>
            currentValues.TryGetValue(item.Key, out var current) && current == item.Value);
    }

    private static IEnumerable<Rule> RulesFor(string? providerName, string? driverDescription)
    {
        var provider = $"{providerName} {driverDescription}";
        var specific = provider.IndexOf("Realtek", StringComparison.OrdinalIgnoreCase) >= 0 ? Realtek
            : provider.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 ? Intel
            : Array.Empty<Rule>();
        return Standard.Concat(specific);
    }
}
