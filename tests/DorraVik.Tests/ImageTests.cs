/*
 * Checks the plug-in's PNG exports and its HTTP image and records routes through the shared host,
 * plus the export naming, level, difficulty and medal helpers directly. Png sends a request
 * through Host.Send and insists on a 200 reply typed image/png, and PngSize checks the bytes and
 * reads their size. Tests that call Host.Start share one loaded plug-in and one saved theme, so
 * the export folder set here stays in the theme afterwards.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text.Json;
using Xunit;

namespace DorraVik.Tests;

public class ImageTests
{
    /// <summary>The width and height a PNG's header gives, after its signature is checked.</summary>
    private static (int Width, int Height) PngSize(byte[] png)
    {
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png[..8]);
        // In a PNG the 8-byte signature is followed by the IHDR chunk's 4-byte length and 4-byte
        // type, so the big-endian width sits at offset 16 and the height at 20.
        return (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    private static byte[] Png(HttpMethod method, string path, string? body = null)
    {
        using var response = Host.Send(method, path, body);
        // The reply text is the failure message, so a refused request shows the server's own
        // error.
        Assert.True(response.StatusCode == HttpStatusCode.OK, Host.Text(response));
        Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);
        return response.Content.ReadAsByteArrayAsync().Result;
    }

    [Fact]
    public void ExportWritesNumberedB30ImagesAtCanvasWidth()
    {
        Host.Start();
        var folder = Path.Combine(Host.Parent, "exports");
        Host.Theme(theme => theme.ExportDirectory = folder);
        // One export through the plug-in and one through the route make two files, and the second
        // gets the numbered name b30_2.png instead of overwriting b30.png.
        Plugin.ExportB30Image();
        using (var response = Host.Send(HttpMethod.Post, "/api/export", "{}")) Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Sorting by ordinal makes the check independent of the order in which GetFiles lists the
        // folder.
        Assert.Equal(["b30.png", "b30_2.png"], Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal(AppearanceStore.Current.State.Canvas["b30"].Width, PngSize(File.ReadAllBytes(Path.Combine(folder, "b30_2.png"))).Width);
    }

    [Fact]
    public void PreviewRoutesAnswerPngs()
    {
        Host.Start();
        // With deltaPreview=1 the overlay image must still have exactly the size OverlayDimensions
        // computes for the current theme.
        Assert.Equal(AppearanceRenderer.OverlayDimensions(AppearanceStore.Current), PngSize(Png(HttpMethod.Get, "/api/overlay.png?deltaPreview=1")));
        PngSize(Png(HttpMethod.Get, "/api/b30.png"));
        // The state is serialized with the store's own JsonOptions and sent wrapped in a "state"
        // property.
        var state = JsonSerializer.Serialize(AppearanceStore.Current.State, AppearanceStore.JsonOptions);
        PngSize(Png(HttpMethod.Post, "/api/b30-preview.png", "{\"state\":" + state + "}"));
        PngSize(Png(HttpMethod.Post, "/api/records-preview.png", """{"level":"10","pack":"","difficulty":"all"}"""));
    }

    [Fact]
    public void RecordsGiveLevelsPacksCountsAndRefuseBadLevels()
    {
        Host.Start();
        using var response = Host.Send(HttpMethod.Get, "/api/records?level=9&difficulty=ULT");
        var view = JsonDocument.Parse(Host.Text(response)).RootElement.GetProperty("completions");
        Assert.Equal("9", view.GetProperty("level").GetString());
        // Constants are keyed "song|difficulty", so ULT selects keys ending in |Ultimate, and only
        // constants equal to 9 count toward the total.
        var total = RatingRepository.Constants.Count(c => c.Key.EndsWith("|Ultimate") && c.Value == 9);
        Assert.Equal(total, view.GetProperty("counts").GetProperty("total").GetInt32());
        Assert.Equal(total, view.GetProperty("charts").GetArrayLength());
        Assert.Contains(view.GetProperty("levels").EnumerateArray(), l => l.GetProperty("level").GetString() == "all");
        // A level of 9.5 is refused with status 400 and a JSON error whose text names the range 1
        // to 14.
        using var bad = Host.Send(HttpMethod.Get, "/api/records?level=9.5");
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.StartsWith("请选择 1～14", JsonDocument.Parse(Host.Text(bad)).RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public void ExportNamesNeverOverwriteAndFoldersMustBeAbsolute()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // An empty b30_nojacket.png takes the base no-jacket name while b30.png stays free.
        File.WriteAllBytes(Path.Combine(folder, "b30_nojacket.png"), []);
        Assert.Equal(Path.Combine(folder, "b30.png"), B30ExportFiles.CreatePath(folder, true));
        Assert.Equal(Path.Combine(folder, "b30_nojacket_2.png"), B30ExportFiles.CreatePath(folder, false));
        // The pair shares one suffix: b30.png is free but b30_nojacket.png is not, so both names
        // get _2.
        Assert.Equal((Path.Combine(folder, "b30_2.png"), Path.Combine(folder, "b30_nojacket_2.png")), B30ExportFiles.CreatePaths(folder));
        Assert.Throws<InvalidDataException>(() => B30ExportFiles.NormalizeDirectory("exports"));
        Assert.Throws<InvalidDataException>(() => B30ExportFiles.NormalizeDirectory(Path.Combine(folder, "b30_nojacket.png")));
        // Whitespace alone is not refused and gives an empty string.
        Assert.Equal("", B30ExportFiles.NormalizeDirectory("  "));
    }

    [Fact]
    public void LevelsDifficultiesAndMedals()
    {
        Assert.Equal("9", CompletionRecords.NormalizeLevel("9"));
        Assert.Equal("12", CompletionRecords.NormalizeLevel("12"));
        // Whole levels come back unchanged, and "12.0" keeps its decimal part.
        Assert.Equal("12.0", CompletionRecords.NormalizeLevel("12.0"));
        Assert.Throws<InvalidDataException>(() => CompletionRecords.NormalizeLevel("10.25"));
        Assert.Throws<InvalidDataException>(() => CompletionRecords.NormalizeLevel("16"));
        Assert.Equal("ULT", CompletionRecords.NormalizeDifficulty("ultimate"));
        Assert.Equal("all", CompletionRecords.NormalizeDifficulty(null));
        Assert.Throws<InvalidDataException>(() => CompletionRecords.NormalizeDifficulty("hard"));
        // A medal needs every chart of the total to reach it: PD 2 of 2 gives PD, while PD 1 of 2
        // with FL 2 of 2 falls back to FL.
        Assert.Equal("PD", CompletionRecords.MedalFor(new CompletionCounts { Total = 2, PD = 2, FL = 2, EXPlus = 2 })!.Status);
        Assert.Equal("FL", CompletionRecords.MedalFor(new CompletionCounts { Total = 2, PD = 1, FL = 2 })!.Status);
        Assert.Null(CompletionRecords.MedalFor(new CompletionCounts { Total = 2, EXPlus = 1 }));
        Assert.Null(CompletionRecords.MedalFor(new CompletionCounts()));
    }
}
