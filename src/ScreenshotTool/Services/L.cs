using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace ScreenshotTool.Services;

/// <summary>
/// The UI's texts. Each language is a string table shipped inside the app as the
/// embedded resource "strings.{code}.json" (a flat key → text object); English is the
/// base every other table falls back to. A key no table has comes back as the key itself.
/// </summary>
public static class L
{
    private const string Fallback = "en";
    private static readonly string[] RtlLanguages = { "ar", "he", "fa", "ur" };

    private static readonly Dictionary<string, string> English = Load(Fallback);
    private static Dictionary<string, string> _current = English;

    /// <summary>Two-letter code of the language the UI is shown in.</summary>
    public static string CurrentLanguage { get; private set; } = Fallback;

    /// <summary>True when the UI language reads right to left.</summary>
    public static bool IsRtl => RtlLanguages.Contains(CurrentLanguage);

    /// <summary>True while the year-end promo runs (same end date as the licence window's promo).</summary>
    public static bool PromoActive => DateTime.Now < new DateTime(2027, 1, 1);

    /// <summary>The text for a key in the current language, else in English, else the key.</summary>
    public static string T(string key)
    {
        if (key == null) return "";
        if (_current.TryGetValue(key, out var text)) return text;
        return English.TryGetValue(key, out text) ? text : key;
    }

    /// <summary>
    /// A text that counts days: the key's "…One" variant for exactly one day, the key itself
    /// otherwise, with the number as {0}.
    /// </summary>
    public static string Days(string key, int days)
    {
        string one = key + "One";
        string format = days == 1 && T(one) != one ? T(one) : T(key);
        return string.Format(format, days);
    }

    /// <summary>Switch the UI language; a language without a table shows English.</summary>
    public static void SetLanguage(string? language)
    {
        string code = Normalize(language);
        if (code == Fallback || !Available().Contains(code))
        {
            CurrentLanguage = Fallback;
            _current = English;
            return;
        }
        _current = Load(code);
        CurrentLanguage = code;
    }

    /// <summary>The Windows display language when the app has a table for it, else English.</summary>
    public static string DetectOsLanguage()
    {
        string code = Normalize(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        return Available().Contains(code) ? code : Fallback;
    }

    /// <summary>A hotkey such as "Ctrl+PrintScreen" as the user reads it ("Ctrl+Print Screen").</summary>
    public static string KeyName(string hotkey)
    {
        if (string.IsNullOrWhiteSpace(hotkey)) return "";
        return string.Join("+", hotkey.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(KeyTokenName));
    }

    private static string KeyTokenName(string token)
    {
        token = token switch
        {
            "Control" or "LeftCtrl" or "RightCtrl" => "Ctrl",
            "Escape" => "Esc",
            "Return" => "Enter",
            "Snapshot" or "PrtSc" => "PrintScreen",
            "Windows" or "LWin" or "RWin" => "Win",
            "Next" => "PageDown",
            "Prior" => "PageUp",
            _ => token,
        };
        string key = "keycap." + token;
        string named = T(key);
        if (named != key) return named;
        // Digit keys arrive as D0..D9; other names are split into words ("NumPad5" stays whole).
        if (token.Length == 2 && token[0] == 'D' && char.IsDigit(token[1])) return token[1..];
        var words = new System.Text.StringBuilder();
        for (int i = 0; i < token.Length; i++)
        {
            if (i > 0 && char.IsUpper(token[i]) && char.IsLower(token[i - 1])) words.Append(' ');
            words.Append(token[i]);
        }
        return words.ToString();
    }

    /// <summary>A short sentence for the user about what went wrong.</summary>
    public static string FriendlyError(Exception ex) => ex switch
    {
        UnauthorizedAccessException => T("err.AccessDenied"),
        DirectoryNotFoundException => T("err.FolderMissing"),
        FileNotFoundException => T("err.FileMissing"),
        PathTooLongException => T("err.PathTooLong"),
        IOException io when (io.HResult & 0xFFFF) == 112 => T("err.DiskFull"),
        IOException io when (io.HResult & 0xFFFF) is 32 or 33 => T("err.FileInUse"),
        _ when !string.IsNullOrWhiteSpace(ex?.Message) => ex.Message,
        _ => T("err.Unexpected"),
    };

    private static string Normalize(string? language)
        => string.IsNullOrWhiteSpace(language) ? Fallback : language.Trim().ToLowerInvariant();

    private static IEnumerable<string> Available()
        => typeof(L).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("strings.", StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.Ordinal))
            .Select(n => n["strings.".Length..^".json".Length]);

    private static Dictionary<string, string> Load(string code)
    {
        using var stream = typeof(L).Assembly.GetManifestResourceStream($"strings.{code}.json");
        if (stream == null) return new Dictionary<string, string>();
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
    }
}
