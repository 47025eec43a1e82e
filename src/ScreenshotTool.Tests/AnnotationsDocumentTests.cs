/*
 * Round-trips AnnotationsDocument through System.Text.Json with camel-case names, the same options
 * the sidecar uses. It shows that each annotation kind keeps its concrete type after a save and a
 * load, through the "kind" member the JSON carries. It also shows that properties missing from a
 * file take the defaults the drawing code expects.
 */
using System.Text.Json;
using ScreenshotTool.Services;

namespace ScreenshotTool.Tests;

public class AnnotationsDocumentTests
{
    // the options the sidecar is written with
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    [Fact]
    public void Every_kind_saves_and_loads_back_as_the_same_kind_with_its_values()
    {
        // One annotation of each kind, each with a few non-default values, plus one history step
        // and one browser part. A kind or property the converter forgets would then come back
        // wrong.
        var doc = new AnnotationsDocument
        {
            Annotations =
            {
                new ArrowDto { StartX = 1, EndY = 9, Color = "#FF00FF00", HeadStyle = "Both", HeadShape = "Circle", GroupId = "g1" },
                new EllipseDto { StartX = 2, EndX = 20, Filled = true, Dashed = true },
                new HighlighterDto { EndX = 30, Opacity = .3, BorderThickness = 2 },
                new BlurDto { EndX = 40, Intensity = 20, Style = "Pixelate", Locked = true },
                new ImageDto { X = 5, Width = 64, ImageRef = "abc" },
                new SpotlightDto { EndY = 50, Darkness = .7, Shape = "Cloud" },
                new MagnifierDto { SrcW = 10, Zoom = 3, Circle = false },
                new StickerDto { X = 7, Size = 60, Emoji = "vec:check", Color = "#FF2563EB" },
            },
            History = new() { new() { new ArrowDto { EndX = 3 } } },
            BrowserParts = new() { new BrowserPartDto { Part = "AddressBar", Width = 300 } },
        };

        // The document is serialized and read back with the same options. With different naming
        // options, "kind" and the camel-case member names would not match.
        var json = JsonSerializer.Serialize(doc, Options);
        var back = JsonSerializer.Deserialize<AnnotationsDocument>(json, Options)!;

        // The sequence of runtime types must match in order. A base-typed list that lost its
        // discriminator would fail here before any cast below.
        Assert.Equal(doc.Annotations.Select(a => a.GetType()), back.Annotations.Select(a => a.GetType()));
        var arrow = (ArrowDto)back.Annotations[0];
        Assert.Equal(("#FF00FF00", "Both", "Circle", 9.0, "g1"), (arrow.Color, arrow.HeadStyle, arrow.HeadShape, arrow.EndY, arrow.GroupId));
        Assert.True(((EllipseDto)back.Annotations[1]).Dashed);
        Assert.Equal(.3, ((HighlighterDto)back.Annotations[2]).Opacity);
        // Locked is read through the base type, so the flag is kept on the shared part of every
        // kind, not only on BlurDto.
        Assert.True(back.Annotations[3].Locked);
        Assert.Equal("Pixelate", ((BlurDto)back.Annotations[3]).Style);
        Assert.Equal("abc", ((ImageDto)back.Annotations[4]).ImageRef);
        Assert.Equal("Cloud", ((SpotlightDto)back.Annotations[5]).Shape);
        Assert.False(((MagnifierDto)back.Annotations[6]).Circle);
        Assert.Equal("vec:check", ((StickerDto)back.Annotations[7]).Emoji);
        // History is a list of lists of annotations, and its items need the same kind handling as
        // the top-level list.
        Assert.IsType<ArrowDto>(back.History![0][0]);
        Assert.Equal(300, back.BrowserParts![0].Width);
    }

    [Fact]
    public void A_file_without_the_optional_fields_loads_with_the_drawing_defaults()
    {
        // Only "kind", and one "x" for the magnifier, are present. Every other value below comes
        // from the DTO initialisers.
        var back = JsonSerializer.Deserialize<AnnotationsDocument>(
            """{"annotations":[{"kind":"arrow"},{"kind":"magnifier","x":5},{"kind":"sticker"}]}""", Options)!;

        var arrow = (ArrowDto)back.Annotations[0];
        // Absent fields give head style "End", head shape "Triangle" and thickness 4.
        Assert.Equal(("End", "Triangle", 4.0), (arrow.HeadStyle, arrow.HeadShape, arrow.Thickness));
        var mag = (MagnifierDto)back.Annotations[1];
        // The given x of 5 is kept, while zoom falls back to 2 and Circle to true.
        Assert.Equal((5.0, 2.0, true), (mag.X, mag.Zoom, mag.Circle));
        Assert.Null(((StickerDto)back.Annotations[2]).Color); // an emoji sticker has no vector colour
    }
}
