/*
 * Tests that point ErrorLog at a temporary file through RedirectForTests. Each test deletes that
 * file's folder first, so the log starts empty and folder creation is exercised.
 */
using System.IO;
using ScreenshotTool.Services;

namespace ScreenshotTool.Tests;

public class ErrorLogTests
{
    [Fact]
    public void LogMessage_appends_a_timestamped_line_and_creates_the_folder()
    {
        // Each test uses its own folder name. The redirect is static, shared state, so separate
        // files keep one test's line counts from seeing another test's output.
        string path = Path.Combine(Path.GetTempPath(), "snaptool-log-test", "errors.log");
        if (Directory.Exists(Path.GetDirectoryName(path)!))
            Directory.Delete(Path.GetDirectoryName(path)!, true);
        ErrorLog.RedirectForTests(path);

        ErrorLog.LogMessage("first");
        ErrorLog.LogMessage("second");

        var lines = File.ReadAllLines(path);
        // Each LogMessage call appends exactly one line ending in Environment.NewLine, and the
        // folder was deleted beforehand.
        Assert.Equal(2, lines.Length);
        Assert.EndsWith("first", lines[0]);
        Assert.EndsWith("second", lines[1]);
        Assert.Matches(@"^\[\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\] ", lines[0]);
    }

    [Fact]
    public void LogException_writes_the_exception_and_its_message()
    {
        string path = Path.Combine(Path.GetTempPath(), "snaptool-log-test2", "errors.log");
        if (Directory.Exists(Path.GetDirectoryName(path)!))
            Directory.Delete(Path.GetDirectoryName(path)!, true);
        ErrorLog.RedirectForTests(path);

        ErrorLog.LogException(new InvalidOperationException("boom"), "test");

        string content = File.ReadAllText(path);
        // LogException writes the source in brackets after the timestamp. The exception's ToString
        // text carries the message "boom".
        Assert.Contains("[test]", content);
        Assert.Contains("boom", content);
    }
}
