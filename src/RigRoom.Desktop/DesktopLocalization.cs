/*
 * Keeps the desktop app's current interface language and picks the string shown for it. The
 * language starts from the RIGROOM_QA_LANGUAGE environment variable, or from the UI culture when
 * that is unset. Initialize may then replace it with a choice saved as JSON in the state
 * directory. Select saves a new choice and only then switches Current, so Initialize must run
 * first. Text returns the Korean, Chinese or Japanese argument directly, sends eight other
 * languages through DesktopExtraLocalization, and otherwise returns the English text.
 */
namespace RigRoom.Desktop;

using System;
using System.IO;
using System.Text.Json;

internal static class DesktopLocalization
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private static string? _preferencePath;

    /// <summary>
    /// Evaluated once at type initialization, so a later change to the environment variable or UI
    /// culture has no effect until Select is called.
    /// </summary>
    public static DesktopLanguage Current { get; private set; } = Resolve(Environment.GetEnvironmentVariable("RIGROOM_QA_LANGUAGE") ?? System.Globalization.CultureInfo.CurrentUICulture.Name);
    public static string CurrentCode => ToCode(Current);

    /// <summary>
    /// Sets the path even when no file exists yet, which Select requires. An unknown or missing
    /// saved code keeps the culture-derived language.
    /// </summary>
    public static void Initialize(string stateDirectory)
    {
        _preferencePath = Path.Combine(stateDirectory, "desktop-language.json");
        try
        {
            if (!File.Exists(_preferencePath)) return;
            var preference = JsonSerializer.Deserialize<DesktopLanguagePreference>(File.ReadAllText(_preferencePath), JsonOptions);
            // A JSON literal null yields a null preference and is skipped.
            if (preference is not null && TryResolveSavedLanguage(preference.Language, out var language)) Current = language;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // A corrupt or unavailable preference must not prevent the desktop service from starting.
        }
    }

    public static void Select(DesktopLanguage language)
    {
        // Choosing the current language writes nothing, even before Initialize.
        if (language == Current) return;
        if (_preferencePath is null) throw new InvalidOperationException("The desktop language preferences were not initialized.");
        Directory.CreateDirectory(Path.GetDirectoryName(_preferencePath) ?? throw new InvalidOperationException("The desktop language preferences directory is unavailable."));
        // Writing to a temporary file and moving it over the preference replaces the whole file at
        // once, so a failed write leaves the earlier choice intact.
        var temporaryPath = _preferencePath + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new DesktopLanguagePreference(ToCode(language)), JsonOptions));
            File.Move(temporaryPath, _preferencePath, overwrite: true);
            // Current changes only after the move succeeds. Write errors propagate to the caller,
            // unlike in Initialize.
            Current = language;
        }
        finally
        {
            // Removes a leftover temporary file when the write or move threw. After a successful
            // move, nothing is left to delete.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    public static DesktopLanguage Resolve(string? culture)
    {
        // Keeps the text before the first '-' or '_' and lowercases it. For example, " pt-BR"
        // becomes "pt" and maps to Portuguese. A null or empty name falls through to English.
        var language = culture?.Trim().Split(['-', '_'], 2)[0].ToLowerInvariant();
        return language switch
        {
            "ko" => DesktopLanguage.Korean,
            "zh" => DesktopLanguage.Chinese,
            "ja" => DesktopLanguage.Japanese,
            "es" => DesktopLanguage.Spanish,
            "fr" => DesktopLanguage.French,
            "de" => DesktopLanguage.German,
            "pt" => DesktopLanguage.Portuguese,
            "ru" => DesktopLanguage.Russian,
            "id" => DesktopLanguage.Indonesian,
            "vi" => DesktopLanguage.Vietnamese,
            "th" => DesktopLanguage.Thai,
            _ => DesktopLanguage.English
        };
    }

    public static string Text(string korean, string english, string chinese, string japanese) => Current switch
    {
        DesktopLanguage.Korean => korean,
        DesktopLanguage.Chinese => chinese,
        DesktopLanguage.Japanese => japanese,
        DesktopLanguage.Spanish or DesktopLanguage.French or DesktopLanguage.German or DesktopLanguage.Portuguese or DesktopLanguage.Russian or DesktopLanguage.Indonesian or DesktopLanguage.Vietnamese or DesktopLanguage.Thai => DesktopExtraLocalization.Translate(Current, english),
        _ => english
    };

    /// <summary>
    /// English and any unlisted value both become "en". Each code here must also be accepted by
    /// TryResolveSavedLanguage, or a saved choice is ignored on the next start.
    /// </summary>
    private static string ToCode(DesktopLanguage language) => language switch
    {
        DesktopLanguage.Korean => "ko",
        DesktopLanguage.Chinese => "zh",
        DesktopLanguage.Japanese => "ja",
        DesktopLanguage.Spanish => "es",
        DesktopLanguage.French => "fr",
        DesktopLanguage.German => "de",
        DesktopLanguage.Portuguese => "pt",
        DesktopLanguage.Russian => "ru",
        DesktopLanguage.Indonesian => "id",
        DesktopLanguage.Vietnamese => "vi",
        DesktopLanguage.Thai => "th",
        _ => "en"
    };

    private static bool TryResolveSavedLanguage(string value, out DesktopLanguage language)
    {
        language = value switch
        {
            "ko" => DesktopLanguage.Korean,
            "en" => DesktopLanguage.English,
            "zh" => DesktopLanguage.Chinese,
            "ja" => DesktopLanguage.Japanese,
            "es" => DesktopLanguage.Spanish,
            "fr" => DesktopLanguage.French,
            "de" => DesktopLanguage.German,
            "pt" => DesktopLanguage.Portuguese,
            "ru" => DesktopLanguage.Russian,
            "id" => DesktopLanguage.Indonesian,
            "vi" => DesktopLanguage.Vietnamese,
            "th" => DesktopLanguage.Thai,
            _ => DesktopLanguage.English
        };
        // The match is exact and case-sensitive, unlike Resolve, so "EN" or "pt-BR" is rejected.
        // The switch above maps unknown codes to English, so this list decides whether that value
        // is used.
        return value is "ko" or "en" or "es" or "zh" or "ja" or "fr" or "de" or "pt" or "ru" or "id" or "vi" or "th";
    }

    /// <summary>
    /// Saved with the camel-case policy as {"language":"fr"}.
    /// </summary>
    private sealed record DesktopLanguagePreference(string Language);
}
