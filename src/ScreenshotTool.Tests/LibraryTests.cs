/*
 * Checks the library's file handling and image search. It covers which old captures a cleanup may
 * remove, undoing a delete, and finding a cut-out inside a larger picture by its gray-level match
 * map. Each instance points AppPaths at its own sandbox and clears DeletedShots before and after,
 * because that store is static.
 */
using ScreenshotTool.Services;
using ScreenshotTool.Services.ImageSearch;

namespace ScreenshotTool.Tests;

[Collection("AppPaths")]
public class LibraryTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "slinger-library-" + Guid.NewGuid().ToString("N"));

    public LibraryTests()
    {
        AppPaths.UseSandbox(_dir);
        DeletedShots.ClearForTests();
    }

    public void Dispose()
    {
        DeletedShots.ClearForTests();
        AppPaths.DeleteSandbox();
    }

    [Fact]
    public void Cleanup_takes_only_the_apps_own_captures_past_the_chosen_age()
    {
        var now = new DateTime(2026, 6, 1, 12, 0, 0);
        // Only names in the app's own capture pattern, with the .scs or recording extension, may
        // be chosen. The comments beside each entry say why it is kept or taken.
        var files = new[]
        {
            "2020-01-01_10-00-00.scs",         // own capture, old
            "2026-05-31_10-00-00.scs",         // own capture, too new
            "holiday.scs",                     // not made by the app
            "2020-01-01_10-00-00.png",         // not a capture file the sweep takes
            "2020-01-02_10-00-00-trim.mp4",    // own recording, old
            "clip.mp4",                        // someone else's video
        }.Select(f => Path.Combine(_dir, f)).ToList();

        // With 30 days, only the files named in the year 2020 are older than the limit.
        var picked = HistoryCleanup.Candidates(files, days: 30, months: 0, now).Select(Path.GetFileName).ToList();

        Assert.Equal(new[] { "2020-01-01_10-00-00.scs", "2020-01-02_10-00-00-trim.mp4" }, picked);
        // Zero days and zero months mean no age was chosen, so nothing at all is picked.
        Assert.Empty(HistoryCleanup.Candidates(files, days: 0, months: 0, now));
        // A "-trim" name counts as a video only with a video extension; ".png" does not.
        Assert.False(ScreenshotStorage.IsOwnVideoName(Path.Combine(_dir, "2020-01-02_10-00-00-trim.png")));
    }

    [Fact]
    public void Undo_delete_restores_the_whole_group_beside_a_file_that_took_the_name()
    {
        var folder = Path.Combine(_dir, "shots");
        Directory.CreateDirectory(folder);
        string png = Path.Combine(folder, "a.png"), sidecar = Path.Combine(folder, "a.json"), scs = Path.Combine(folder, "b.scs");
        File.WriteAllText(png, "png");
        File.WriteAllText(sidecar, "{}");
        File.WriteAllText(scs, "scs");

        // The two deletes between BeginGroup and EndGroup form one undo step, so LastGroupCount is
        // 2.
        DeletedShots.BeginGroup();
        DeletedShots.KeepBeforeDelete(png, sidecar);
        DeletedShots.KeepBeforeDelete(scs, null);
        DeletedShots.EndGroup();
        foreach (var f in new[] { png, sidecar, scs }) File.Delete(f);
        // The old name of the PNG is taken again before the undo.
        File.WriteAllText(png, "newer");   // something landed on the old name since

        Assert.Equal(2, DeletedShots.LastGroupCount);
        var restored = DeletedShots.RestoreLast();

        // The PNG comes back as "a (2).png" beside the newer file, and b.scs comes back under its
        // own name.
        Assert.Equal(new[] { Path.Combine(folder, "a (2).png"), scs }, restored);
        Assert.Equal("png", File.ReadAllText(restored[0]));
        Assert.Equal("newer", File.ReadAllText(png));
        // The sidecar followed the original name, which is now taken, so it is not restored.
        Assert.False(File.Exists(sidecar));   // the sidecar belongs to the name, which is taken
        Assert.False(DeletedShots.CanRestore);
    }

    [Fact]
    public void Undo_delete_keeps_a_shot_it_could_not_put_back_for_the_next_undo()
    {
        var folder = Path.Combine(_dir, "shots");
        Directory.CreateDirectory(folder);
        string png = Path.Combine(folder, "a.png");
        File.WriteAllText(png, "png");
        // Recorded without a group, so it is an undo step of its own.
        DeletedShots.KeepBeforeDelete(png, null);
        Directory.Delete(folder, true);
        // A file now sits where the folder was, so the restore cannot recreate it.
        File.WriteAllText(folder, "");   // a file now stands where the folder was

        // The failed shot stays in the store, so CanRestore is still true and a later call can try
        // again.
        Assert.Empty(DeletedShots.RestoreLast());
        Assert.True(DeletedShots.CanRestore);

        File.Delete(folder);
        // Once the path is free, the same shot is restored under its old name.
        Assert.Equal(new[] { png }, DeletedShots.RestoreLast());
        Assert.Equal("png", File.ReadAllText(png));
    }

    [Fact]
    public void Image_search_finds_a_cut_out_where_it_was_taken_and_refuses_a_flat_query()
    {
        // A fixed seed gives the same random picture on every run.
        var rnd = new Random(7);
        var archive = new RgbImage { Width = 60, Height = 40, Rgb = new byte[60 * 40 * 3] };
        rnd.NextBytes(archive.Rgb);
        const int x0 = 23, y0 = 17, tw = 12, th = 9;
        var cut = new byte[tw * th * 3];
        // Copies each of the th rows of the area at (23,17), 12 pixels wide, from the
        // 60-pixel-wide RGB buffer. The row offset is ((y0 + y) * 60 + x0) * 3.
        for (int y = 0; y < th; y++)
            Array.Copy(archive.Rgb, ((y0 + y) * 60 + x0) * 3, cut, y * tw * 3, tw * 3);
        var query = new SearchQuery(new RgbImage { Width = tw, Height = th, Rgb = cut });

        // The match map has one score for each place the 12×9 query fits: 49 × 32 here.
        var map = Planes.Ncc(new PyramidLevel(archive.Gray(), 60, 40), query.GrayAt(tw, th), tw, th,
            0, 0, int.MaxValue, int.MaxValue, out int mw, out int mh);
        int best = Array.IndexOf(map, map.Max());

        Assert.True(query.HasDetail);
        Assert.Equal((60 - tw + 1, 40 - th + 1), (mw, mh));
        // The highest score sits at index y * mw + x, so (best % mw, best / mw) gives back
        // (23,17). The score is close to 1 for an exact copy.
        Assert.Equal((x0, y0), (best % mw, best / mw));
        Assert.True(map[best] > 0.999f);
        var flat = new RgbImage { Width = 10, Height = 10, Rgb = Enumerable.Repeat((byte)128, 300).ToArray() };
        // A picture of one flat gray value has no detail, so it cannot be searched for.
        Assert.False(new SearchQuery(flat).HasDetail);
    }
}
