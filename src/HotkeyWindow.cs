using System;
using System.Windows.Forms;

namespace BravoRia
{
    // Ctrl+Alt+T を受ける目に見えない窓
    internal class HotkeyWindow : NativeWindow
    {
        public Action OnHotkey;

        public HotkeyWindow()
        {
            // Default CreateParams gives an invisible top-level window that exists only to receive
            // messages; the caption is empty rather than null, which Mono's X11 driver refuses.
            CreateHandle(new CreateParams { Caption = "" });
        }

        protected override void WndProc(ref Message m)
        {
            // 0x0312 is WM_HOTKEY; only one hotkey ID is registered, so the ID is not checked.
            if (m.Msg == 0x0312 && OnHotkey != null) OnHotkey();
            base.WndProc(ref m);
        }
    }
}
