using System.Windows;

namespace ScreenshotTool.Services.ImageSearch;

/// <summary>
/// Dopasowanie zapytania w indeksowanym obrazie.
/// </summary>
/// <param name="Score">Podobieństwo strukturalne ważone zgodnością kolorów, 0..1.</param>
/// <param name="Structure">Surowe podobieństwo NCC w skali szarości, 0..1.</param>
/// <param name="ColorScore">Zgodność kolorowa (na podstawie średniej różnicy pikseli obszaru i zapytania), 0..1.</param>
/// <param name="Bounds">Pozycja i rozmiar na zrzucie.</param>
/// <param name="Canvas">Rozmiar zrzutu w tych samych jednostkach co <paramref name="Bounds"/>.</param>
public sealed record ImageMatch(double Score, double Structure, double ColorScore, Rect Bounds, Size Canvas);
