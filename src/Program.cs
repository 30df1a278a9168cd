/*
 * Runs as a tray app that reads text off the screen. A hotkey, a tray click, a menu item, or a
 * second launch of the exe starts Shoot. Shoot captures every display, lets the user pick an area
 * in PickForm, crops that area, passes the crop to Ocr.Read with the chosen language, and shows a
 * ResultForm next to it. FromClipboard does the same with a copied image. A named mutex keeps one
 * instance. Later launches set a named event, and a background thread hands that signal to the UI
 * thread. The language and the one-line choice are kept in settings.txt: Load reads it at startup
 * and Save runs after each change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace BravoRia
{
    // Windowsの画面の文字を、Macと同じ手順ですぐ読むツール。
    // ひとつのキーで、Windowsの標準機能で、中では画面のデータを出さない。
    internal static class Program
    {
        /// <summary>
        /// Per-user Run key; Windows starts every command listed there when the user logs on.
        /// </summary>
        private const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Empty means the Auto menu item is chosen; the value is passed as-is to Ocr.Read.
        /// </summary>
        private static string lang = "";
        private static NotifyIcon tray;
        /// <summary>
        /// Re-entry guard: PickForm.ShowDialog keeps pumping messages, so the hotkey, a tray click
        /// or the event thread could otherwise start a second capture while one is still open.
        /// </summary>
        private static bool busy;
        private static bool oneLine;
        /// <summary>
        /// The one open result window, if any; each new read closes it so only one is shown at a
        /// time.
        /// </summary>
        private static ResultForm last;

        private static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BravoRia"); }
        }

        /// <summary>
        /// Reads only the lang= and one=1 lines and ignores any others; a missing or unreadable
        /// file leaves the defaults (empty language, multi-line).
        /// </summary>
        private static void Load()
        {
            try
            {
                foreach (string l in File.ReadAllLines(Path.Combine(Dir, "settings.txt")))
                {
                    if (l.StartsWith("lang=")) lang = l.Substring(5);
                    if (l == "one=1") oneLine = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the whole file with both keys; if writing fails the error is swallowed, and the
        /// setting still holds in memory until the app exits.
        /// </summary>
        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllLines(Path.Combine(Dir, "settings.txt"),
                    new[] { "lang=" + lang, "one=" + (oneLine ? 1 : 0) });
            }
            catch { }
        }

        // 1行にする、の選び方を置いておく
        public static void SaveOneLine(bool v) { oneLine = v; Save(); }

        private static void Shoot()
        {
            // A trigger that arrives while a capture is in progress is dropped, not queued.
            if (busy) return;
            busy = true;
            try
            {
                try
                {
                    // The old result window is closed before the capture so it does not appear in
                    // the screenshot.
                    if (last != null && !last.IsDisposed) last.Close();
                    // すべてのディスプレイぶん、全部を一度に写す
                    Rectangle r = SystemInformation.VirtualScreen;
                    using (var shotBig = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppRgb))
                    {
                        using (Graphics g = Graphics.FromImage(shotBig))
                            g.CopyFromScreen(r.Location, Point.Empty, r.Size);

                        Rectangle sel;
                        using (var pick = new PickForm(shotBig, r))
                        {
                            // Cancelling returns inside the try, so the finally still clears busy.
                            if (pick.ShowDialog() != DialogResult.OK) return;
                            sel = pick.Result;
                        }

                        List<string> result;
                        // sel is in bitmap coordinates, so it crops directly from the full
                        // capture.
                        using (Bitmap part = shotBig.Clone(sel, PixelFormat.Format32bppRgb))
                            result = Ocr.Read(part, lang);
                        // Converts the selection back to screen coordinates for placing the
                        // result: with r at (-1920,0), a selection at (2000,100) becomes (80,100).
                        sel.Offset(r.Location);
                        last = new ResultForm(result, sel, oneLine);
                        // Once the result window closes, its text and the capture are no longer
                        // needed, so memory is collected and handed back to Windows.
                        last.FormClosed += (_s, _e) => { GC.Collect(); Native.Trim(); };
                        last.Show();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in capture, picking or reading is shown as a tray balloon
                    // instead of ending the app.
                    tray.ShowBalloonTip(3000, "ネコ文字とり", "読み取れませんでした：" + ex.Message,
                                        ToolTipIcon.Warning);
                }
            }
            finally { busy = false; GC.Collect(); }
        }

        // スクショしたものを、右クリックの「コピー」で読む
        private static void FromClipboard()
        {
            try
            {
                // Without an image on the clipboard, only a hint balloon is shown.
                if (!Clipboard.ContainsImage())
                {
                    tray.ShowBalloonTip(3000, "ネコ文字とり", "コピーされている画像がありません（画像をコピーしてから押してください）", ToolTipIcon.Info);
                    return;
                }
                // Copies the clipboard image into a Bitmap for Ocr.Read; both are disposed when
                // the block ends.
                using (Image img = Clipboard.GetImage())
                using (var bmp = new Bitmap(img))
                {
                    List<string> result = Ocr.Read(bmp, lang);
                    Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                    if (last != null && !last.IsDisposed) last.Close();
                    // どこから来た画像かは分からないので、画面の端に出す
                    last = new ResultForm(result, new Rectangle(wa.Right - 420, wa.Bottom - 320, 400, 40), oneLine);
                    last.Show();
                }
            }
            catch (Exception ex)
            {
                tray.ShowBalloonTip(3000, "ネコ文字とり", "読み取れませんでした：" + ex.Message,
                                    ToolTipIcon.Warning);
            }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            // Command-line test mode: --file image output [lang] writes the joined text in
            // multi-line form and exits; the language defaults to ja.
            if (args.Length > 2 && args[0] == "--file")
            {
                // 確かめ用：画像を渡して、出てきた文字を書いて終わる
                File.WriteAllText(args[2], Logic.Join(Ocr.Read(new Bitmap(args[1]),
                                  args.Length > 3 ? args[3] : "ja"), false));
                return;
            }
            // --demo image shows a single result window for that image; Application.Run returns
            // when the window closes.
            if (args.Length > 1 && args[0] == "--demo")
            {
                Native.Init();
                Application.EnableVisualStyles();
                var f = new ResultForm(Ocr.Read(new Bitmap(args[1]), "ja"),
                                       new Rectangle(200, 120, 400, 60), false);
                Application.Run(f);
                return;
            }
            bool first;
            // first is true only for the process that created the mutex. The auto-reset event
            // wakes the waiting thread once for each Set.
            using (var mutex = new Mutex(true, @"BravoRia.SingleInstance", out first))
            using (var ev = new EventWaitHandle(false, EventResetMode.AutoReset, @"BravoRia.Shoot"))
            {
                // A later launch only signals the running instance. A --tray launch, as started
                // from the Run key, does not, so logging on does not start a read.
                if (!first)
                {
                    // すでに動いている所に押されたら、その読み取りを起こす
                    if (!args.Contains("--tray")) ev.Set();
                    return;
                }
                Native.Init();
                // Settings are loaded before the menu is built, because the checkmarks read lang.
                Load();

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                tray = new NotifyIcon
                {
                    Text = "ネコ文字とり（Ctrl+Alt+T で画面の文字をコピー）",
                    Visible = true
                };
                // Uses the exe's own icon, falling back to the generic application icon.
                try { tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                catch { tray.Icon = SystemIcons.Application; }

                var hw = new HotkeyWindow();
                // hw receives the hotkey message for id 1 and calls OnHotkey on the UI thread.
                hw.OnHotkey = () => Shoot();
                const uint MOD_CONTROL = 0x0002, MOD_ALT = 0x0001, MOD_NOREPEAT = 0x4000;
                const uint VK_T = 0x54;
                // MOD_NOREPEAT stops repeated triggers while the keys are held. regged is false
                // when another app already owns Ctrl+Alt+T.
                bool regged = Native.RegisterHotKey(hw.Handle, 1, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, VK_T);

                // 別のスレッドから来た一回も取りこぼさないようにする
                var ui = new WindowsFormsSynchronizationContext();

                tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Shoot(); };
                var menu = new ContextMenuStrip();
                menu.Items.Add("🔤 画面の文字を読む（Ctrl+Alt+T）", null, (s, e) => Shoot());
                menu.Items.Add("📋 コピーした画像の文字を読む", null, (s, e) => FromClipboard());
                var langMenu = new ToolStripMenuItem("読む言語");
                List<string> langs;
                // If listing languages fails, the menu shows only the Auto item.
                try { langs = Ocr.Languages(); }
                catch { langs = new List<string>(); }
                // Auto has no Tag, so clicking it sets lang back to empty through the ?? below.
                var auto = new ToolStripMenuItem("自動（Windows の言語）") { Checked = lang == "" };
                langMenu.DropDownItems.Add(auto);
                foreach (string l in langs)
                    langMenu.DropDownItems.Add(new ToolStripMenuItem(l == "ja" ? "日本語" : l) { Tag = l, Checked = l == lang });
                // Every item, Auto included, gets a handler that checks only itself, so the items
                // act as a radio group.
                foreach (ToolStripMenuItem item in langMenu.DropDownItems)
                {
                    item.Click += (s, e) =>
                    {
                        lang = (item.Tag as string) ?? "";
                        foreach (ToolStripMenuItem x in langMenu.DropDownItems) x.Checked = (x == item);
                        Save();
                    };
                }
                menu.Items.Add(langMenu);
                var start = new ToolStripMenuItem("Windowsの起動時に開く") { Checked = IsStartup() };
                // The checkmark is re-read from the registry rather than flipped, so it shows what
                // was actually stored.
                start.Click += (s, e) => { SetStartup(!start.Checked); start.Checked = IsStartup(); };
                menu.Items.Add(start);
                menu.Items.Add("♥ 作者を応援する", null, (s, e) =>
                {
                    try { Process.Start("https://tools.example/screen-ocr/#support"); } catch { }
                });
                menu.Items.Add(new ToolStripSeparator());
                // The icon is hidden before exiting so it does not stay in the tray after the
                // process ends.
                menu.Items.Add("終わる", null, (s, e) => { tray.Visible = false; Application.Exit(); });
                tray.ContextMenuStrip = menu;

                // ダブルクリックで2っ目の起動が来たら、こちらへ知らせてくる（別スレッド）。
                // Windows Formsを操作していいのはUIスレッドだけなので、送り先をUIスレッドに固定する
                var w = new Thread(() => { while (ev.WaitOne()) ui.Post(_ => Shoot(), null); });
                // As a background thread, the endless wait loop does not keep the process alive
                // after the message loop ends.
                w.IsBackground = true;
                w.Start();

                if (!regged) tray.ShowBalloonTip(4000, "ネコ文字とり",
                    "Ctrl+Alt+T はほかのアプリが使っています。トレイのネコを押して読めます",
                    ToolTipIcon.Info);
                // Both posts run once Application.Run starts pumping: a normal launch starts a
                // read at once, and a --tray launch only trims memory.
                if (!args.Contains("--tray")) ui.Post(_ => Shoot(), null);
                else ui.Post(_ => Native.Trim(), null); // 起動時だけ読んだページを返しておく

                // Runs with no main form until the Exit menu item calls Application.Exit; the
                // hotkey is then released and the icon removed.
                Application.Run();
                Native.UnregisterHotKey(hw.Handle, 1);
                tray.Dispose();
            }
        }

        /// <summary>
        /// Checks only that a value named BravoRia exists, not which path it points to.
        /// </summary>
        private static bool IsStartup()
        {
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RUN))
                return k != null && k.GetValue("BravoRia") != null;
        }

        private static void SetStartup(bool on)
        {
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RUN))
            {
                // The path is quoted so spaces in it survive. --tray makes the logon launch wait
                // quietly in the tray.
                if (on) k.SetValue("BravoRia", "\"" + Application.ExecutablePath + "\" --tray");
                else k.DeleteValue("BravoRia", false);
            }
        }
    }
}
