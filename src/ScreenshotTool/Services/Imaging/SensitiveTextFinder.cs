using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace ScreenshotTool.Services.Imaging;

/// <summary>
/// Finds the private things in recognised text - e-mail addresses, phone numbers, IP addresses,
/// card and account numbers, ID numbers, links that carry a secret, access codes - and where
/// they are on the picture, from the words' boxes.
/// </summary>
public static class SensitiveTextFinder
{
    /// <summary>The groups the hide settings switch on and off.</summary>
    [Flags]
    public enum Category
    {
        None = 0,
        Emails = 1,
        Phones = 2,
        IpAddresses = 4,
        CardsAndAccounts = 8,
        IdNumbers = 16,
        SecretLinks = 32,
        Codes = 64,
        All = Emails | Phones | IpAddresses | CardsAndAccounts | IdNumbers | SecretLinks | Codes,
    }

    public enum Kind { EmailAddress, PhoneNumber, IpAddress, CardNumber, AccountNumber, NationalId, SecretLink, Code }

    /// <summary>One find: what it is, its text, and its box on the picture.</summary>
    public readonly record struct Match(Kind Kind, string Text, Rect Bounds);

    private static readonly RegexOptions Opts = RegexOptions.CultureInvariant | RegexOptions.Compiled;

    // In the order they claim text: a longer, surer kind first, so a card number is not also a phone number.
    private static readonly (Kind Kind, Category Group, Regex Pattern, Func<string, bool>? Check)[] Rules =
    {
        (Kind.SecretLink, Category.SecretLinks, new Regex(@"https?://\S*?[?&#](?:[\w-]*(?:token|key|secret|sig|signature|password|pwd|auth|code|session|sid))=[^\s&#]{6,}\S*", Opts | RegexOptions.IgnoreCase), null),
        (Kind.EmailAddress, Category.Emails, new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}", Opts), null),
        (Kind.CardNumber, Category.CardsAndAccounts, new Regex(@"(?<![\d-])\d(?:[ -]?\d){12,18}(?![\d-])", Opts), LooksLikeCard),
        (Kind.AccountNumber, Category.CardsAndAccounts, new Regex(@"\b[A-Z]{2}\d{2}(?: ?[A-Z0-9]{4}){2,7}(?: ?[A-Z0-9]{1,4})?\b", Opts), LooksLikeIban),
        (Kind.NationalId, Category.IdNumbers, new Regex(@"\b(?!000|666|9\d\d)\d{3}-(?!00)\d{2}-(?!0000)\d{4}\b|\b[A-CEGHJ-PR-TW-Z]{2} ?\d{2} ?\d{2} ?\d{2} ?[A-D]\b", Opts), null),
        (Kind.IpAddress, Category.IpAddresses, new Regex(@"\b(?:(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.){3}(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\b|\b(?:[0-9A-Fa-f]{1,4}:){3,7}[0-9A-Fa-f]{1,4}\b", Opts), null),
        (Kind.Code, Category.Codes, new Regex(@"\b(?:sk|pk|rk)_(?:live|test)_[A-Za-z0-9]{10,}\b|\bgh[pousr]_[A-Za-z0-9]{20,}\b|\bxox[abpr]-[A-Za-z0-9-]{10,}\b|\bAKIA[0-9A-Z]{16}\b|\b(?=[A-Za-z0-9_-]*\d)(?=[A-Za-z0-9_-]*[A-Za-z])[A-Za-z0-9_-]{32,}\b", Opts), null),
        (Kind.PhoneNumber, Category.Phones, new Regex(@"(?<![\w+])\+?\(?\d[\d ().-]{6,}\d(?!\w)", Opts), LooksLikePhone),
    };

    /// <summary>The finds of the wanted groups in the recognised lines.</summary>
    public static List<Match> Find(IReadOnlyList<TextRecognition.Line> lines, Category wanted)
    {
        var found = new List<Match>();
        if (wanted == Category.None) return found;
        foreach (var line in lines)
        {
            // The words joined by single spaces, each word's place in that text kept.
            var text = new StringBuilder();
            var spans = new List<(int Start, int End, Rect Box)>();
            foreach (var word in line.Words)
            {
                if (text.Length > 0) text.Append(' ');
                spans.Add((text.Length, text.Length + word.Text.Length, word.Bounds));
                text.Append(word.Text);
            }
            foreach (var (kind, start, length) in FindInText(text.ToString(), wanted))
            {
                var box = Rect.Empty;
                foreach (var (s, e, b) in spans)
                {
                    if (s >= start + length || e <= start || e == s) continue;
                    // A word only partly in the find gives the part of its box its letters take.
                    double from = (double)(Math.Max(s, start) - s) / (e - s), to = (double)(Math.Min(e, start + length) - s) / (e - s);
                    box.Union(new Rect(b.X + b.Width * from, b.Y, b.Width * (to - from), b.Height));
                }
                if (!box.IsEmpty) found.Add(new Match(kind, text.ToString(start, length), box));
            }
        }
        return found;
    }

    /// <summary>The finds of the wanted groups in one line of text: kind, start and length, in text order.</summary>
    public static List<(Kind Kind, int Start, int Length)> FindInText(string text, Category wanted)
    {
        var claimed = new List<(Kind Kind, int Start, int Length)>();
        foreach (var (kind, group, pattern, check) in Rules)
        {
            if ((wanted & group) == 0) continue;
            foreach (System.Text.RegularExpressions.Match m in pattern.Matches(text))
            {
                if (check != null && !check(m.Value)) continue;
                if (claimed.Any(c => c.Start < m.Index + m.Length && m.Index < c.Start + c.Length)) continue;
                claimed.Add((kind, m.Index, m.Length));
            }
        }
        return claimed.OrderBy(c => c.Start).ToList();
    }

    private static string Digits(string s) => new(s.Where(char.IsDigit).ToArray());

    /// <summary>13 to 19 digits that pass the Luhn check every card number carries.</summary>
    public static bool LooksLikeCard(string s)
    {
        var d = Digits(s);
        if (d.Length < 13 || d.Length > 19) return false;
        int sum = 0;
        for (int i = 0; i < d.Length; i++)
        {
            int v = d[d.Length - 1 - i] - '0';
            if (i % 2 == 1) { v *= 2; if (v > 9) v -= 9; }
            sum += v;
        }
        return sum % 10 == 0;
    }

    /// <summary>An IBAN whose check digits hold (mod 97 = 1).</summary>
    public static bool LooksLikeIban(string s)
    {
        var iban = s.Replace(" ", "");
        if (iban.Length < 15 || iban.Length > 34) return false;
        var moved = iban[4..] + iban[..4];
        int rest = 0;
        foreach (var c in moved)
        {
            string part = char.IsDigit(c) ? c.ToString() : char.IsUpper(c) ? (c - 'A' + 10).ToString() : "";
            if (part.Length == 0) return false;
            foreach (var p in part) rest = (rest * 10 + (p - '0')) % 97;
        }
        return rest == 1;
    }

    /// <summary>8 to 15 digits, not a date or a plain amount.</summary>
    public static bool LooksLikePhone(string s)
    {
        var d = Digits(s);
        if (d.Length < 8 || d.Length > 15) return false;
        if (Regex.IsMatch(s, @"^\d{1,4}[./-]\d{1,2}[./-]\d{1,4}$")) return false;
        return s.StartsWith('+') || s.Contains(' ') || s.Contains('-') || s.Contains('(') || d.Length >= 10;
    }
}
