using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// libVLC draws video into child windows of the panel and those windows swallow mouse and keys.
/// Each one is subclassed so that its input still reaches the player: 4 for a mouse move, 2 for
/// Escape, 1 for a double click. Messages arrive on libVLC's thread, so the callback must marshal.
/// </summary>
sealed class VideoInput : IDisposable {
    delegate bool EnumWindowsProc(IntPtr window, IntPtr data);
    [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr data);

    readonly IntPtr parent;
    readonly Action<int> command;
    readonly Dictionary<IntPtr, Hook> hooks = new Dictionary<IntPtr, Hook>();

    public VideoInput(IntPtr parent, Action<int> command) { this.parent = parent; this.command = command; }

    /// <summary>
    /// libVLC makes its windows when playback starts and destroys them when it ends, so this runs
    /// every tick: it attaches to new windows and forgets destroyed ones, whose handle value may be
    /// reused.
    /// </summary>
    public void Refresh() {
        foreach (var gone in hooks.Where(pair => pair.Value.Handle != pair.Key).Select(pair => pair.Key).ToList()) hooks.Remove(gone);
        EnumChildWindows(parent, (window, data) => {
            if (!hooks.ContainsKey(window)) { var hook = new Hook(command); hook.AssignHandle(window); hooks[window] = hook; }
            return true;
        }, IntPtr.Zero);
    }

    public void Dispose() {
        foreach (var hook in hooks.Values) if (hook.Handle != IntPtr.Zero) hook.ReleaseHandle();
        hooks.Clear();
    }

    sealed class Hook : NativeWindow {
        const int MouseMove = 0x0200, LeftDoubleClick = 0x0203, KeyDown = 0x0100, Escape = 0x1B;
        readonly Action<int> command;
        public Hook(Action<int> command) { this.command = command; }
        protected override void WndProc(ref Message message) {
            if (message.Msg == MouseMove) command(4);
            else if (message.Msg == LeftDoubleClick) command(1);
            else if (message.Msg == KeyDown && (int)message.WParam == Escape) command(2);
            base.WndProc(ref message);
        }
    }
}
