/*
 * Runs real text recognition on pictures drawn while the test runs, so the machine needs English
 * and Japanese recognition installed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using BravoRia;
using Xunit;

namespace BravoRia.Tests
{
    public class OcrTests
    {
        /// <summary>
        /// Black 28-point sans-serif text on a white 420 by 80 picture.
        /// </summary>
        private static Bitmap Picture(string text)
        {
            var bmp = new Bitmap(420, 80);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var f = new Font(FontFamily.GenericSansSerif, 28))
            {
                g.Clear(Color.White);
                g.DrawString(text, f, Brushes.Black, 10, 15);
            }
            return bmp;
        }

        /// <summary>
        /// Calls the private Main with the same arguments a command line would give and expects the
        /// file to hold exactly the read text, with no trailing newline.
        /// </summary>
        [Fact]
        public void FileModeWritesThePicturesText()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string png = Path.Combine(dir, "pic.png"), txt = Path.Combine(dir, "out.txt");
            using (Bitmap bmp = Picture("Hello World 42")) bmp.Save(png);

            typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { new[] { "--file", png, txt, "en" } });

            Assert.Equal("Hello World 42", File.ReadAllText(txt));
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Expects Finnish to be missing, so Read must refuse it with an Exception carrying the
        /// program's own Japanese message.
        /// </summary>
        [Fact]
        public void LanguagesPutJapaneseFirstAndAMissingOneIsRefused()
        {
            Assert.Equal("ja", Ocr.Languages()[0]);
            Assert.Contains("en", Ocr.Languages());
            using (Bitmap bmp = Picture("x"))
            {
                Exception e = Assert.Throws<Exception>(() => Ocr.Read(bmp, "fi"));
                Assert.Equal("この言語の文字読み取りが Windows に入っていません", e.Message);
            }
        }
    }
}
