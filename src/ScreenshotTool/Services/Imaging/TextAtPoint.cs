using System.Windows;

namespace ScreenshotTool.Services.Imaging;

/// <summary>
/// Which word sits under a click, resolved against the recognised words, and
/// the line it belongs to.
///
/// Pure — no Windows, no screen — so the logic is testable and belongs with
/// the other data-in/data-out pieces of this folder.
/// </summary>
public static class TextAtPoint
{
    /// <param name="lines">In reading order; each line's words in reading order too.</param>
    /// <param name="at">The click, in the recognised image's device pixels.</param>
    /// <param name="slack">
    /// How far off the actual ink a click may land and still select the word.
    /// Word boxes are tight around glyphs, and an aimed click a few pixels
    /// outside one (between glyphs, on a descender) is normal. The limit is
    /// checked per axis: a grid of separate words, not an ellipse. Among the
    /// words within it, the nearest one wins.
    /// </param>
    public static Hit? Find(IReadOnlyList<TextRecognition.Line> lines, Point at, double slack = 12)
    {
        TextRecognition.Line? line = null;
        var wordAt = -1;
        var best = double.MaxValue;

        foreach (var candidate in lines)
            for (var i = 0; i < candidate.Words.Count; i++)
            {
                var r = candidate.Words[i].Bounds;

                // Distance from the click to the box along x, zero anywhere between Left and
                // Right: a box spanning 100..150 and a click at 95 give 5.
                var dx = Math.Max(0, Math.Max(r.Left - at.X, at.X - r.Right));
                var dy = Math.Max(0, Math.Max(r.Top - at.Y, at.Y - r.Bottom));

                if (dx > slack || dy > slack)
                    continue;

                // Squared, since it is only compared; a click inside the box scores 0.
                var d = dx * dx + dy * dy;

                // Strictly less, so on a tie the word earlier in reading order keeps the hit.
                if (d < best)
                {
                    best = d;
                    line = candidate;
                    wordAt = i;
                }
            }

        // Null when no word lies within slack on both axes, and also for empty lines.
        if (line is null)
            return null;

        var start = 0;

        // This must mirror the Join below: for "ab cde f" and its third word, 3 + 4 = 7.
        for (var i = 0; i < wordAt; i++)
            start += line.Value.Words[i].Text.Length + 1; // +1 for the joining space

        return new Hit(string.Join(" ", line.Value.Words.Select(w => w.Text)),
                       start,
                       line.Value.Words[wordAt].Text.Length);
    }

    /// <param name="LineText">
    /// The whole line, words re-joined with single spaces — which is not
    /// necessarily what OCR returned. Indices are in this exact string.
    /// </param>
    /// <param name="WordStart">Char offset of the word's first character in <see cref="LineText"/>.</param>
    /// <param name="WordLength">Char length of the word.</param>
    public readonly record struct Hit(string LineText, int WordStart, int WordLength);
}
