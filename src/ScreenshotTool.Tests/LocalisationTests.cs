/*
 * Checks the static L helper: lookups in the built-in English table, the day-count variant,
 * fallback for an unknown language, readable key names, friendly error text, and that each string
 * in strings.en.json formats without error.
 */
using System.IO;
using System.Text.Json;
using ScreenshotTool.Services;

namespace ScreenshotTool.Tests;

public class LocalisationTests
{
    [Fact]
    public void KnownKeyGivesTheEnglishText()
    {
        Assert.Equal("Cancel", L.T("common.Cancel"));
    }

    [Fact]
    public void MissingKeyComesBackAsTheKey()
    {
        // An unknown key is returned as it is, so the screen shows the key instead of throwing.
        Assert.Equal("btn.NoSuchKind", L.T("btn.NoSuchKind"));
    }

    [Fact]
    public void DaysUsesTheOneVariantOnlyForOneDay()
    {
        // Only a count of exactly 1 picks the singular text; 5 picks the plural.
        Assert.Equal("Trial: 1 day left", L.Days("license.StatusTrial", 1));
        Assert.Equal("Trial: 5 days left", L.Days("license.StatusTrial", 5));
    }

    [Fact]
    public void LanguageWithoutATableFallsBackToEnglish()
    {
        // No table exists for "xx", so the current language becomes "en" and the layout stays left
        // to right.
        L.SetLanguage("xx");
        Assert.Equal("en", L.CurrentLanguage);
        Assert.False(L.IsRtl);
        Assert.Equal("Cancel", L.T("common.Cancel"));
    }

    [Fact]
    public void KeyNameSpellsOutTheKeys()
    {
        // Key names are spaced out, so "Control" and "Ctrl" both give "Ctrl", and the digit key
        // "D5" gives "5".
        Assert.Equal("Ctrl+Print Screen", L.KeyName("Ctrl+PrintScreen"));
        Assert.Equal("Ctrl+Shift+Page Up", L.KeyName("Control+Shift+PageUp"));
        Assert.Equal("Alt+5", L.KeyName("Alt+D5"));
    }

    [Fact]
    public void FriendlyErrorNamesAFullDisk()
    {
        // An IOException carrying this HResult maps to the text keyed "err.DiskFull". Any other
        // exception gives its own message.
        var full = new IOException("x", unchecked((int)0x80070070));
        Assert.Equal(L.T("err.DiskFull"), L.FriendlyError(full));
        Assert.Equal("boom", L.FriendlyError(new InvalidOperationException("boom")));
    }

    [Fact]
    public void EveryShippedTextFormatsWithoutError()
    {
        // The English table is read from the resource embedded in the assembly of L, the same
        // table the app ships.
        using var stream = typeof(L).Assembly.GetManifestResourceStream("strings.en.json");
        Assert.NotNull(stream);
        var table = JsonSerializer.Deserialize<Dictionary<string, string>>(stream!)!;
        foreach (var (key, text) in table)
        {
            Assert.False(string.IsNullOrWhiteSpace(text), key);
            // string.Format throws FormatException on a placeholder index past the four given
            // arguments, so every text may use only {0} to {3} and well-formed braces.
            _ = string.Format(text, "a", "b", "c", "d");
        }
    }
}
