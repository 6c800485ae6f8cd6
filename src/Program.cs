/*
 * Runs Windows OCR on one image file and always reports the outcome as a single line of JSON on
 * standard output. Main checks the argument, file existence and extension, then obtains an engine
 * from CreateEngine, decodes the image to a bitmap, recognizes it and keeps only non-blank lines.
 * Every path, including exceptions, ends in Emit with the time elapsed since startedAt. Exit code
 * 2 means bad usage or a missing file, 1 an exception, and 0 everything else, including the
 * unsupported and unavailable statuses.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;

/// <summary>
/// With no naming policy set in Emit, these lowercase property names become the JSON keys as
/// written. Failure payloads leave lines at its null default, so they serialize "lines":null.
/// </summary>
public sealed record OcrPayload(
    string engine,
    string text,
    int pageCount,
    double? averageConfidence,
    string status,
    string? error,
    long durationMs,
    OcrLine[]? lines = null
);

/// <summary>
/// The index is the line's position in the engine's full result before blank lines are removed, so
/// indices can skip: lines "A", " ", "B" keep indices 0 and 2.
/// </summary>
public sealed record OcrLine(int index, string text, string[] words);

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        var startedAt = DateTimeOffset.UtcNow;
        try {
            if (args.Length < 1)
            {
                Emit(new OcrPayload(
                    engine: "windows_ocr",
                    text: "",
                    pageCount: 0,
                    averageConfidence: null,
                    status: "failed",
                    error: "Usage: syrenor-windows-ocr.exe <image-file>",
                    durationMs: ElapsedMs(startedAt)
                ));
                return 2;
            }

            var filePath = Path.GetFullPath(args[0]);
            if (!File.Exists(filePath))
            {
                Emit(new OcrPayload(
                    engine: "windows_ocr",
                    text: "",
                    pageCount: 0,
                    averageConfidence: null,
                    status: "failed",
                    error: $"File not found: {filePath}",
                    durationMs: ElapsedMs(startedAt)
                ));
                return 2;
            }

            // Only the file name's extension is checked, not the content. A non-image ends with
            // exit code 0 and status unsupported rather than failed.
            if (!IsImageFile(filePath))
            {
                Emit(new OcrPayload(
                    engine: "windows_ocr",
                    text: "",
                    pageCount: 0,
                    averageConfidence: null,
                    status: "unsupported",
                    error: "Windows OCR sidecar only supports image files.",
                    durationMs: ElapsedMs(startedAt)
                ));
                return 0;
            }

            var engine = CreateEngine();
            if (engine == null)
            {
                Emit(new OcrPayload(
                    engine: "windows_ocr",
                    text: "",
                    pageCount: 0,
                    averageConfidence: null,
                    status: "unavailable",
                    error: "Windows OCR language pack is unavailable.",
                    durationMs: ElapsedMs(startedAt)
                ));
                return 0;
            }

            // The image is decoded to premultiplied Bgra8 before it is passed to RecognizeAsync.
            StorageFile file = await StorageFile.GetFileFromPathAsync(filePath);
            await using Stream stream = await file.OpenStreamForReadAsync();
            var decoder = await BitmapDecoder.CreateAsync(stream.AsRandomAccessStream());
            using SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied
            );
            OcrResult result = await engine.RecognizeAsync(bitmap);
            var lines = result.Lines
                .Select((line, index) => new OcrLine(
                    index: index,
                    text: line.Text,
                    words: line.Words.Select(word => word.Text).ToArray()
                ))
                .Where(line => !string.IsNullOrWhiteSpace(line.text))
                .ToArray();
            // The joined text uses only the kept lines, so it contains no blank lines. If none are
            // kept, the text is empty and the status below becomes low_text.
            string text = string.Join("\n", lines.Select(line => line.text));

            Emit(new OcrPayload(
                engine: "windows_ocr",
                text: text,
                pageCount: 1,
                averageConfidence: null,
                status: string.IsNullOrWhiteSpace(text) ? "low_text" : "ok",
                error: null,
                durationMs: ElapsedMs(startedAt),
                lines: lines
            ));
            return 0;
        } catch (Exception error) {
            Emit(new OcrPayload(
                engine: "windows_ocr",
                text: "",
                pageCount: 0,
                averageConfidence: null,
                status: "failed",
                error: error.Message,
                durationMs: ElapsedMs(startedAt)
            ));
            return 1;
        }
    }

    /// <summary>
    /// Tries the user's profile languages first, then the listed tags in order. The first tag the
    /// engine reports as supported decides the result, even when TryCreateFromLanguage returns
    /// null. Returns null only if no tag is supported.
    /// </summary>
    private static OcrEngine? CreateEngine()
    {
        var profileEngine = OcrEngine.TryCreateFromUserProfileLanguages();
        if (profileEngine != null)
        {
            return profileEngine;
        }

        foreach (string tag in new[] { "zh-Hans", "zh-Hant", "en-US" })
        {
            try {
                var language = new Language(tag);
                if (OcrEngine.IsLanguageSupported(language))
                {
                    return OcrEngine.TryCreateFromLanguage(language);
                }
            } catch {
                // Keep trying the next Windows OCR language tag.
            }
        }
        return null;
    }

    private static bool IsImageFile(string filePath)
    {
        string ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".tif" or ".tiff";
    }

    private static long ElapsedMs(DateTimeOffset startedAt)
    {
        // Convert.ToInt64 rounds to the nearest whole number, with ties going to the even one, so
        // 12.5 ms becomes 12.
        return Convert.ToInt64((DateTimeOffset.UtcNow - startedAt).TotalMilliseconds);
    }

    private static void Emit(OcrPayload payload)
    {
        var options = new JsonSerializerOptions {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            WriteIndented = false,
        };
        Console.OutputEncoding = Encoding.UTF8;
        Console.WriteLine(JsonSerializer.Serialize(payload, options));
    }
}
