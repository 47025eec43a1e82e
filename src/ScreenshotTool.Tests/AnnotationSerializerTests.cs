/*
 * Checks how AnnotationSerializer reads the annotation file kept beside a picture, and how it
 * copies pooled image data back into image annotations. xUnit builds a new instance for each test,
 * so each test gets its own temporary folder. The Image helper writes sidecar text into that
 * folder and Dispose removes it. ReadSidecar is checked for each status it reports.
 * DeserializeFromJson is checked for the lookup from the images table into both the current list
 * and the history.
 */
using ScreenshotTool.Services;

namespace ScreenshotTool.Tests;

public class AnnotationSerializerTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a fresh folder with a unique name, so tests running in parallel
    /// cannot collide on file names.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("sidecar").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Returns a picture path whose file is never written; only the JSON beside it exists.
    /// ownSidecar goes to "&lt;name&gt;.png.annotations.json" and baseJson to "&lt;name&gt;.json",
    /// so each test chooses which of the two names ReadSidecar may find.
    /// </summary>
    private string Image(string name, string? ownSidecar = null, string? baseJson = null)
    {
        var img = Path.Combine(_dir, name + ".png");
        if (ownSidecar != null) File.WriteAllText(img + ".annotations.json", ownSidecar);
        if (baseJson != null) File.WriteAllText(Path.Combine(_dir, name + ".json"), baseJson);
        return img;
    }

    [Fact]
    public void ReadSidecar_tells_loaded_damaged_foreign_and_missing_apart()
    {
        var good = AnnotationSerializer.ReadSidecar(Image("a", """{"version":2,"annotations":[{"kind":"arrow","endX":5}]}"""));
        Assert.Equal(AnnotationSerializer.SidecarStatus.Loaded, good.Status);
        Assert.Equal(5, ((ArrowDto)good.Document!.Annotations[0]).EndX);

        // Text that does not parse reports Unreadable. Text that parses but has an array instead
        // of an object at its root reports Root.
        Assert.Equal(AnnotationSerializer.SidecarStatus.Unreadable, AnnotationSerializer.ReadSidecar(Image("b", "{ not json")).Status);
        Assert.Equal(AnnotationSerializer.SidecarStatus.Root, AnnotationSerializer.ReadSidecar(Image("c", "[1,2]")).Status);
        // someone else's "<name>.json" beside the picture is no sidecar
        Assert.Equal(AnnotationSerializer.SidecarStatus.None, AnnotationSerializer.ReadSidecar(Image("d", baseJson: """{"name":"x"}""")).Status);
        // an empty list is ours only when it carries a version
        Assert.Equal(AnnotationSerializer.SidecarStatus.Loaded, AnnotationSerializer.ReadSidecar(Image("e", baseJson: """{"version":2,"annotations":[]}""")).Status);
        // With neither file present the status is None, the same as for the foreign "<name>.json"
        // above.
        Assert.Equal(AnnotationSerializer.SidecarStatus.None, AnnotationSerializer.ReadSidecar(Image("f")).Status);
    }

    [Fact]
    public void Pooled_image_data_is_put_back_into_every_image_that_refers_to_it()
    {
        // Both annotations and history entries name pooled data only through imageRef. The reader
        // must resolve it into ImageData for every list.
        var doc = AnnotationSerializer.DeserializeFromJson("""
            {"version":2,"images":{"k1":"QUJD"},
             "annotations":[{"kind":"image","imageRef":"k1"}],
             "history":[[{"kind":"image","imageRef":"k1"},{"kind":"image","imageRef":"gone"}]]}
            """)!;
        Assert.Equal("QUJD", ((ImageDto)doc.Annotations[0]).ImageData);
        Assert.Equal("QUJD", ((ImageDto)doc.History![0][0]).ImageData);
        // The entry pointing at "gone", a key absent from images, gets an empty string rather than
        // null.
        Assert.Equal("", ((ImageDto)doc.History[0][1]).ImageData);
    }
}
