using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Zenronor
{
    /// <summary>
    /// A Windows low-level keyboard hook: raises KeyDown and KeyUp for the HookedKeys whichever
    /// program has the focus. The hook runs on the thread that calls Hook, which needs a message loop.
    /// </summary>
    public class GlobalKeyboardHook
    {
        const int WH_KEYBOARD_LL = 13;
        const int WM_KEYDOWN = 0x100;
        const int WM_KEYUP = 0x101;
        const int WM_SYSKEYDOWN = 0x104;
        const int WM_SYSKEYUP = 0x105;

        delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern IntPtr SetWindowsHookEx(int idHook, HookProc callback, IntPtr hMod, uint threadId);

        [DllImport("user32.dll")]
        static extern bool UnhookWindowsHookEx(IntPtr hook);

        [DllImport("user32.dll")]
        static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll")]
        static extern IntPtr GetModuleHandle(string moduleName);

        public List<Keys> HookedKeys = new List<Keys>();
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;

        IntPtr hook = IntPtr.Zero;
        // Held in a field so the delegate is not collected while Windows still calls it.
        HookProc proc;

        public GlobalKeyboardHook()
        {
            proc = HookCallback;
        }

        public void Hook()
        {
            hook = SetWindowsHookEx(WH_KEYBOARD_LL, proc, GetModuleHandle(null), 0);
        }

        public void Unhook()
        {
            UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }

        IntPtr HookCallback(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0)
            {
                // The virtual-key code is the first field of KBDLLHOOKSTRUCT.
                Keys key = (Keys)Marshal.ReadInt32(lParam);
                if (HookedKeys.Contains(key))
                {
                    KeyEventArgs args = new KeyEventArgs(key);
                    int message = wParam.ToInt32();
                    if (message == WM_KEYDOWN || message == WM_SYSKEYDOWN)
                        KeyDown?.Invoke(this, args);
                    else if (message == WM_KEYUP || message == WM_SYSKEYUP)
                        KeyUp?.Invoke(this, args);
                    // A handled key does not reach other programs.
                    if (args.Handled)
                        return (IntPtr)1;
                }
            }
            return CallNextHookEx(hook, code, wParam, lParam);
        }
    }
}
