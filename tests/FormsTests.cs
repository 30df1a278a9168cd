/*
 * Tests the tray app's forms and Program's settings by calling their protected event methods and
 * reading or writing their private fields through reflection. Each test drives a form the way
 * input would (mouse drags, key presses, window messages) and then checks the form's public
 * result, its private controls, the clipboard or Program's static fields. The static constructor
 * runs before any test here, so every settings file the tests write lands in a fresh folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using BravoRia;
using Xunit;

// The forms share the clipboard, the settings file and Program's state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BravoRia.Tests
{
    public class FormsTests
    {
        /// <summary>
        /// Finds private and protected members, static or instance, so one constant serves
        /// Program's static fields and the forms' instance fields.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// The folder name is random for each run, so settings saved by an earlier run are not read
        /// back.
        /// </summary>
        static FormsTests()
        {
            // Settings go to a folder of the tests' own, not the user's.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
                Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        // Calls a form's own event method (OnMouseDown and the like), as a real event would.
        private static void Raise(Control c, string name, EventArgs e)
        {
            // The method is matched by the exact type of e, so a MouseEventArgs finds
            // OnMouseDown(MouseEventArgs); with no such overload GetMethod gives null and the
            // Invoke throws.
            typeof(Control).GetMethod(name, Hidden, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e });
        }

        /// <summary>
        /// A left-button press at (x0, y0), one move and a release at (x1, y1), in the form's
        /// client coordinates.
        /// </summary>
        private static void Drag(Form f, int x0, int y0, int x1, int y1)
        {
            Raise(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x0, y0, 0));
            Raise(f, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, x1, y1, 0));
            Raise(f, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x1, y1, 0));
        }

        /// <summary>
        /// Reads a private static field of Program.
        /// </summary>
        private static object Field(string name) { return typeof(Program).GetField(name, Hidden).GetValue(null); }

        /// <summary>
        /// Subclasses HotkeyWindow only to reach its protected WndProc and hand it a message
        /// directly.
        /// </summary>
        private class Probe : HotkeyWindow
        {
            public void Send(int msg)
            {
                Message m = Message.Create(Handle, msg, (IntPtr)1, IntPtr.Zero);
                WndProc(ref m);
            }
        }

        /// <summary>
        /// 0x0010 is WM_CLOSE and 0x0312 is WM_HOTKEY; only the second may reach OnHotkey.
        /// </summary>
        [Fact]
        public void HotkeyWindowPassesOnlyWmHotkey()
        {
            var w = new Probe();
            int calls = 0;
            w.OnHotkey = () => calls++;
            w.Send(0x0010);
            Assert.Equal(0, calls);
            w.Send(0x0312);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void PickerReturnsADragAndIgnoresSmallOnesAndCancels()
        {
            using (var shot = new Bitmap(300, 200))
            {
                var pick = new PickForm(shot, new Rectangle(0, 0, 300, 200));
                pick.Show();
                // A 6 by 70 drag is too small to count, so the form stays open with no result.
                Drag(pick, 10, 10, 16, 80);
                Assert.Equal(DialogResult.None, pick.DialogResult);
                // A drag from bottom right back to top left still gives a normal rectangle: (20,
                // 30) with width 120 − 20 = 100 and height 90 − 30 = 60.
                Drag(pick, 120, 90, 20, 30);
                Assert.Equal(DialogResult.OK, pick.DialogResult);
                Assert.Equal(new Rectangle(20, 30, 100, 60), pick.Result);

                // Escape and a right click must each hide the form without OK; a new form is made
                // for each, since the first has already closed with OK.
                foreach (EventArgs cancel in new EventArgs[] {
                    new KeyEventArgs(Keys.Escape), new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0) })
                {
                    pick = new PickForm(shot, new Rectangle(0, 0, 300, 200));
                    pick.Show();
                    Raise(pick, cancel is KeyEventArgs ? "OnKeyDown" : "OnMouseDown", cancel);
                    Assert.False(pick.Visible);
                    Assert.NotEqual(DialogResult.OK, pick.DialogResult);
                }
            }
        }

        [Fact]
        public void ResultWindowCopiesTheTextAndOneLineRebuildsIt()
        {
            var lines = new List<string> { "日本語の", "文字です" };
            using (var f = new ResultForm(lines, new Rectangle(100, 100, 200, 40), false))
            {
                f.Show();
                // Lets the form handle its pending messages before the text box and the clipboard
                // are read.
                Application.DoEvents();
                var box = (TextBox)typeof(ResultForm).GetField("box", Hidden).GetValue(f);
                Assert.Equal("日本語の" + Environment.NewLine + "文字です", box.Text);
                Assert.Equal(box.Text, Clipboard.GetText());

                ((CheckBox)typeof(ResultForm).GetField("one", Hidden).GetValue(f)).Checked = true;
                Assert.Equal("日本語の文字です", box.Text);
                Assert.Equal("日本語の文字です", Clipboard.GetText());
                Assert.True((bool)Field("oneLine"));
            }
            using (var f = new ResultForm(new List<string>(), new Rectangle(100, 100, 200, 40), false))
            {
                f.Show();
                Application.DoEvents();
                Assert.Equal("文字が見つかりませんでした", ((Label)typeof(ResultForm).GetField("msg", Hidden).GetValue(f)).Text);
            }
        }

        /// <summary>
        /// SaveOneLine must write lang as well, since the test sets lang, clears both values in
        /// memory and expects the private Load to bring both back from the file.
        /// </summary>
        [Fact]
        public void SettingsAreKeptAcrossALoad()
        {
            typeof(Program).GetField("lang", Hidden).SetValue(null, "en");
            Program.SaveOneLine(true);
            typeof(Program).GetField("lang", Hidden).SetValue(null, "");
            typeof(Program).GetField("oneLine", Hidden).SetValue(null, false);

            typeof(Program).GetMethod("Load", Hidden).Invoke(null, null);
            Assert.Equal("en", Field("lang"));
            Assert.True((bool)Field("oneLine"));
        }

        /// <summary>
        /// The finally puts the Run value back as it was found, so the test leaves the user's
        /// start-at-login choice unchanged.
        /// </summary>
        [Fact]
        public void StartAtLoginWritesAndDeletesTheRunValue()
        {
            MethodInfo set = typeof(Program).GetMethod("SetStartup", Hidden), isOn = typeof(Program).GetMethod("IsStartup", Hidden);
            bool before = (bool)isOn.Invoke(null, null);
            try
            {
                set.Invoke(null, new object[] { true });
                Assert.True((bool)isOn.Invoke(null, null));
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", k.GetValue("BravoRia"));
                set.Invoke(null, new object[] { false });
                Assert.False((bool)isOn.Invoke(null, null));
            }
            finally { set.Invoke(null, new object[] { before }); }
        }
    }
}
