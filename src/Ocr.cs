/*
 * Reads the text lines in a bitmap with the Windows OCR engine. Read chooses a language,
 * preferring a tag that starts with "ja" when none is given, and creates the engine. It then
 * enlarges the bitmap by Logic.Scale, encodes it as PNG, and passes it through an in-memory stream
 * and BitmapDecoder to get a SoftwareBitmap to recognize. Every asynchronous call is waited on by
 * polling its status on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace BravoRia
{
    /// <summary>Windows.Media.Ocr で画像の文字を読み取る。</summary>
    public static class Ocr
    {
        // C#5 では非同期APIを await できないので、完了まで待って取り出す
        private static R Wait<R>(Windows.Foundation.IAsyncOperation<R> op)
        {
            while (op.Status == Windows.Foundation.AsyncStatus.Started) Thread.Sleep(5);
            // After polling stops, the status is Completed, Error or Canceled. Anything but
            // Completed throws, with the status in the message.
            if (op.Status != Windows.Foundation.AsyncStatus.Completed)
                throw new Exception("読み取りに失敗しました（" + op.Status + "）");
            return op.GetResults();
        }
        /// <summary>
        /// StoreAsync gives a byte count. This overload waits for it and discards the value.
        /// </summary>
        private static void Wait(Windows.Foundation.IAsyncOperation<uint> op) { Wait<uint>(op); }
        public static List<string> Languages()
        {
            List<string> list = new List<string>();
            foreach (Language l in OcrEngine.AvailableRecognizerLanguages) list.Add(l.LanguageTag);
            // Tags that start with "ja" sort before all others. List.Sort is unstable, so the
            // order among the other tags is not kept.
            list.Sort(delegate(string a, string b) {
                int pa = a.StartsWith("ja") ? 1 : 0, pb = b.StartsWith("ja") ? 1 : 0;
                return pb - pa;   // 日本語を先に
            });
            return list;
        }
        public static List<string> Read(Bitmap src, string lang)
        {
            // 言語が指定なしなら、日本語が入っていれば日本語、なければユーザー言語でエンジンを作る
            if (string.IsNullOrEmpty(lang) && Languages().Exists(delegate(string l){ return l.StartsWith("ja"); }))
                lang = "ja";
            OcrEngine engine = string.IsNullOrEmpty(lang)
                ? OcrEngine.TryCreateFromUserProfileLanguages()
                : OcrEngine.TryCreateFromLanguage(new Language(lang));
            // Both TryCreate calls return null when no recognizer is installed for the language.
            if (engine == null) throw new Exception("この言語の文字読み取りが Windows に入っていません");

            // 読み取りやすいように画像を少し大きくする
            float scale = Logic.Scale(src.Width, src.Height, (int)OcrEngine.MaxImageDimension);
            // Math.Max keeps each side at least 1 pixel after scaling.
            using (Bitmap shot = new Bitmap(Math.Max(1, (int)(src.Width * scale)), Math.Max(1, (int)(src.Height * scale))))
            {
                using (Graphics g = Graphics.FromImage(shot))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, shot.Width, shot.Height);
                }
                // PNGのバイト列 → InMemoryRandomAccessStream → SoftwareBitmap
                byte[] png;
                using (MemoryStream ms = new MemoryStream())
                {
                    shot.Save(ms, ImageFormat.Png);
                    png = ms.ToArray();
                }
                using (InMemoryRandomAccessStream stream = new InMemoryRandomAccessStream())
                using (DataWriter writer = new DataWriter(stream))
                {
                    writer.WriteBytes(png);
                    Wait(writer.StoreAsync());
                    // Writing leaves the stream at its end. It is rewound so that decoding starts
                    // at the first PNG byte.
                    stream.Seek(0);
                    BitmapDecoder dec = Wait(BitmapDecoder.CreateAsync(stream));
                    using (SoftwareBitmap sb = Wait(dec.GetSoftwareBitmapAsync()))
                    {
                        OcrResult res = Wait(engine.RecognizeAsync(sb));

                        List<string> lines = new List<string>();
                        // Only the text of each line is returned. Words and their positions are
                        // dropped.
                        foreach (OcrLine line in res.Lines) lines.Add(line.Text);
                        return lines;
                    }
                }
            }
        }
    }
}
