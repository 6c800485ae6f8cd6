// Stand-in for the Windows Runtime's Windows.Media.Ocr API, used off Windows: it recognizes with
// Tesseract's command-line program, whose installed traineddata (TESSDATA_PREFIX) are the languages.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr
{
    public sealed record OcrResult(IReadOnlyList<OcrLine> Lines);

    public sealed record OcrLine(string Text, IReadOnlyList<OcrWord> Words);

    public sealed record OcrWord(string Text);

    public sealed class OcrEngine
    {
        private readonly string code;

        private OcrEngine(string code)
        {
            this.code = code;
        }

        // The user's language is the UI culture .NET reads from LANG; the invariant culture
        // (LANG=C or unset) names no language.
        public static OcrEngine? TryCreateFromUserProfileLanguages()
        {
            var culture = CultureInfo.CurrentUICulture;
            return culture.Name == "" ? null : TryCreateFromLanguage(new Language(culture.Name));
        }

        // The installed languages don't change while the program runs, and CreateEngine may ask
        // about several tags, so Tesseract lists them once. The first line names the tessdata
        // folder; each line after it is one language code.
        private static readonly Lazy<string[]> installedCodes = new(() =>
            RunTesseract(null, "--list-langs").GetAwaiter().GetResult()
                .Split('\n').Skip(1).Select(line => line.Trim()).ToArray()
        );

        public static bool IsLanguageSupported(Language language)
        {
            return installedCodes.Value.Contains(TesseractCode(language));
        }

        public static OcrEngine? TryCreateFromLanguage(Language language)
        {
            return IsLanguageSupported(language) ? new OcrEngine(TesseractCode(language)) : null;
        }

        public async Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            string tsv = await RunTesseract(
                bitmap,
                "stdin", "stdout", "-l", code, "-c", "tessedit_create_tsv=1"
            );
            // Columns: level, page, block, paragraph, line, word, left, top, width, height, conf,
            // text. Level 5 rows are words; a line is the words sharing page to line number.
            var lines = tsv.Split('\n')
                .Select(row => row.TrimEnd('\r').Split('\t'))
                .Where(cells => cells.Length >= 12 && cells[0] == "5")
                .GroupBy(cells => string.Join(" ", cells.Skip(1).Take(4)))
                .Select(group => group.Select(cells => new OcrWord(cells[11])).ToArray())
                .Select(words => new OcrLine(string.Join(" ", words.Select(word => word.Text)), words))
                .ToArray();
            return new OcrResult(lines);
        }

        private static string TesseractCode(Language language)
        {
            return language.Culture.Name switch {
                "zh-Hans" or "zh-CN" => "chi_sim",
                "zh-Hant" or "zh-TW" or "zh-HK" => "chi_tra",
                _ => language.Culture.ThreeLetterISOLanguageName,
            };
        }

        // Tesseract's output is captured, so the program's stdout stays one line of JSON.
        private static async Task<string> RunTesseract(SoftwareBitmap? input, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo("tesseract", arguments) {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(startInfo)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (input != null)
            {
                await input.Image.SaveAsPngAsync(process.StandardInput.BaseStream);
            }
            process.StandardInput.Close();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"Tesseract failed: {(await error).Trim()}");
            }
            return await output;
        }
    }
}
