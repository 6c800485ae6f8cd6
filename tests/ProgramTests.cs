/*
 * Runs the built program as a child process with chosen LANG and TESSDATA_PREFIX values, then
 * checks the exit code and the status field of the JSON object it writes to stdout. The facts
 * cover a two-line image and a blank image under LANG=C. The theory covers no argument, a file
 * that doesn't exist, a .txt file, a .png file holding text, and a tessdata folder with no
 * languages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Xunit;

public class ProgramTests
{
    [Fact]
    public void RecognizesEachLineOfAnImage()
    {
        var (exitCode, json, _) = Run("en_US.UTF-8", null, "data/hello.png");

        Assert.Equal(0, exitCode);
        Assert.Equal("ok", json.GetProperty("status").GetString());
        Assert.Equal(1, json.GetProperty("pageCount").GetInt32());
        Assert.Equal("Hello World\nSecond line here", json.GetProperty("text").GetString());
        var second = json.GetProperty("lines")[1];
        // Line indexes start at zero, so the second line has index 1.
        Assert.Equal(1, second.GetProperty("index").GetInt32());
        Assert.Equal(
            new[] { "Second", "line", "here" },
            second.GetProperty("words").EnumerateArray().Select(word => word.GetString())
        );
    }

    [Fact]
    public void BlankImageIsLowTextThroughTheFallbackLanguages()
    {
        // LANG=C names no user language, so the engine comes from CreateEngine's fallback tags.
        var (exitCode, json, _) = Run("C", null, "data/blank.png");

        Assert.Equal(0, exitCode);
        Assert.Equal("low_text", json.GetProperty("status").GetString());
        Assert.Equal("", json.GetProperty("text").GetString());
    }

    [Theory]
    [InlineData(null, false, "failed", 2)]
    [InlineData("缺失.png", false, "failed", 2)]
    [InlineData("notes.txt", false, "unsupported", 0)]
    [InlineData("notes.png", false, "failed", 1)]
    [InlineData("notes.png", true, "unavailable", 0)]
    public void ErrorPathsReportTheirStatusAndExitCode(
        string? name,
        bool noLanguages,
        string status,
        int exitCode
    )
    {
        // Both files hold the same text, so only the extension separates the unsupported case from
        // the failed one; the name in the second case is never written, so that file is missing.
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "plain text");
        File.WriteAllText(Path.Combine(folder, "notes.png"), "plain text");
        // An empty tessdata folder leaves the engine with no language at all.
        string? tessdata = noLanguages ? Directory.CreateTempSubdirectory().FullName : null;

        // A null name passes no arguments at all.
        var (actualExitCode, json, stdout) = Run(
            "en_US.UTF-8",
            tessdata,
            name == null ? Array.Empty<string>() : new[] { Path.Combine(folder, name) }
        );

        Assert.Equal(exitCode, actualExitCode);
        Assert.Equal(status, json.GetProperty("status").GetString());
        // Non-ASCII text, such as the missing file's name in its error, is written unescaped.
        Assert.DoesNotContain("\\u", stdout);
    }

    // Runs the built program the way its callers do and parses its whole stdout as one JSON object.
    private static (int exitCode, JsonElement json, string stdout) Run(
        string lang,
        string? tessdata,
        params string[] args
    )
    {
        var startInfo = new ProcessStartInfo("dotnet", args.Prepend("windows-ocr.dll")) {
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        startInfo.Environment["LANG"] = lang;
        // LC_ALL would override LANG, so removing it lets the lang argument alone set the culture.
        startInfo.Environment.Remove("LC_ALL");
        if (tessdata != null)
        {
            startInfo.Environment["TESSDATA_PREFIX"] = tessdata;
        }
        using var process = Process.Start(startInfo)!;
        // Stdout is read to the end before the wait, so a full pipe can't block the child.
        string stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Parse throws unless stdout is exactly one JSON document.
        return (process.ExitCode, JsonDocument.Parse(stdout).RootElement, stdout);
    }
}
