// Stand-in for the Windows OCR API (Windows.Foundation, Windows.Globalization,
// Windows.Graphics.Imaging, Windows.Media.Ocr, Windows.Storage.Streams), which exists only on
// Windows. It holds only the members that src/Ocr.cs calls and hands the picture to Debian's
// tesseract (packages tesseract-ocr and tesseract-ocr-jpn) to read.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public interface IAsyncOperation<TResult>
    {
        AsyncStatus Status { get; }
        TResult GetResults();
    }

    // The work runs on the thread pool; the status stays Started until it has finished.
    internal sealed class Operation<TResult> : IAsyncOperation<TResult>
    {
        private readonly Task<TResult> task;

        public Operation(Func<TResult> work) { task = Task.Run(work); }

        public AsyncStatus Status
        {
            get
            {
                if (!task.IsCompleted) return AsyncStatus.Started;
                if (task.IsCanceled) return AsyncStatus.Canceled;
                return task.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed;
            }
        }

        public TResult GetResults() { return task.Result; }
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) { LanguageTag = languageTag; }
        public string LanguageTag { get; private set; }
    }
}

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal readonly MemoryStream Data = new MemoryStream();
        public void Seek(ulong position) { Data.Position = (long)position; }
        public void Dispose() { Data.Dispose(); }
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly InMemoryRandomAccessStream stream;
        private readonly MemoryStream pending = new MemoryStream();

        public DataWriter(InMemoryRandomAccessStream stream) { this.stream = stream; }

        public void WriteBytes(byte[] value) { pending.Write(value, 0, value.Length); }
        public void Dispose() { pending.Dispose(); }

        // Writes what WriteBytes buffered into the stream; the result is the number of bytes.
        public IAsyncOperation<uint> StoreAsync()
        {
            byte[] bytes = pending.ToArray();
            pending.SetLength(0);
            return new Operation<uint>(delegate
            {
                stream.Data.Write(bytes, 0, bytes.Length);
                return (uint)bytes.Length;
            });
        }
    }
}

namespace Windows.Graphics.Imaging
{
    public sealed class SoftwareBitmap : IDisposable
    {
        internal readonly Bitmap Image;
        internal SoftwareBitmap(Bitmap image) { Image = image; }
        public void Dispose() { Image.Dispose(); }
    }

    public sealed class BitmapDecoder
    {
        private readonly Bitmap image;

        private BitmapDecoder(Bitmap image) { this.image = image; }

        // Decodes the picture that stands from the stream's position to its end.
        public static IAsyncOperation<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream)
        {
            return new Operation<BitmapDecoder>(delegate
            {
                MemoryStream rest = new MemoryStream();
                stream.Data.CopyTo(rest);
                rest.Position = 0;
                return new BitmapDecoder(new Bitmap(rest));
            });
        }

        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync()
        {
            return new Operation<SoftwareBitmap>(delegate { return new SoftwareBitmap(new Bitmap(image)); });
        }
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrLine
    {
        public string Text { get; internal set; }
    }

    public sealed class OcrResult
    {
        public IReadOnlyList<OcrLine> Lines { get; internal set; }
    }

    public sealed class OcrEngine
    {
        // tesseract's name of the language, such as jpn
        private readonly string code;

        private OcrEngine(string code) { this.code = code; }

        // tesseract reads larger pictures too, but a read then takes too long for a tray tool.
        public static uint MaxImageDimension { get { return 10000; } }

        // tesseract names its languages by ISO 639-2 (jpn, eng); the neutral culture with that
        // three-letter name gives the tag (ja, en). A name without one, such as osd, is left out.
        public static IReadOnlyList<Language> AvailableRecognizerLanguages
        {
            get
            {
                List<string> installed = Installed();
                List<Language> list = new List<Language>();
                foreach (CultureInfo c in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
                    if (c.Name.Length > 0 && installed.Remove(c.ThreeLetterISOLanguageName))
                        list.Add(new Language(c.Name));
                return list;
            }
        }

        // null when tesseract has no data for the language, as the Windows engine does
        public static OcrEngine TryCreateFromLanguage(Language language)
        {
            string code;
            try { code = new CultureInfo(language.LanguageTag).ThreeLetterISOLanguageName; }
            catch (CultureNotFoundException) { return null; }
            return Installed().Contains(code) ? new OcrEngine(code) : null;
        }

        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            return TryCreateFromLanguage(new Language(CultureInfo.CurrentUICulture.Name));
        }

        // One line for each line of text that tesseract prints for the picture.
        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            return new Operation<OcrResult>(delegate
            {
                byte[] png;
                using (MemoryStream ms = new MemoryStream())
                {
                    bitmap.Image.Save(ms, ImageFormat.Png);
                    png = ms.ToArray();
                }
                List<OcrLine> lines = new List<OcrLine>();
                foreach (string l in Tesseract("stdin stdout -l " + code, png).Split('\n'))
                    if (l.Trim().Length > 0) lines.Add(new OcrLine { Text = l.TrimEnd('\r') });
                return new OcrResult { Lines = lines };
            });
        }

        // The names that `tesseract --list-langs` prints under its heading line.
        private static List<string> Installed()
        {
            List<string> names = new List<string>();
            foreach (string l in Tesseract("--list-langs", new byte[0]).Split('\n'))
                if (l.Trim().Length > 0 && !l.TrimEnd().EndsWith(":")) names.Add(l.Trim());
            return names;
        }

        // Runs tesseract with the input on its standard input; a failure becomes an exception.
        private static string Tesseract(string arguments, byte[] input)
        {
            ProcessStartInfo si = new ProcessStartInfo("tesseract", arguments);
            si.UseShellExecute = false;
            si.RedirectStandardInput = true;
            si.RedirectStandardOutput = true;
            si.RedirectStandardError = true;
            si.StandardOutputEncoding = Encoding.UTF8;
            using (Process p = Process.Start(si))
            {
                Task<string> output = p.StandardOutput.ReadToEndAsync();
                Task<string> error = p.StandardError.ReadToEndAsync();
                p.StandardInput.BaseStream.Write(input, 0, input.Length);
                p.StandardInput.Close();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception("tesseract: " + error.Result.Trim());
                return output.Result;
            }
        }
    }
}
