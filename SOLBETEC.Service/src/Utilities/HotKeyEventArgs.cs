/*
 * Carries a hotkey's key and modifier flags, either given directly or unpacked from a hotkey
 * message parameter.
 */
using System;
using System.Windows.Forms;

namespace SOLBETEC.Service.Utilities
{
    internal sealed class HotKeyEventArgs : EventArgs
    {
        public readonly Keys Key;
        public readonly KeyModifiers Modifiers;

        public HotKeyEventArgs(Keys key, KeyModifiers modifiers)
        {
            Key = key;
            Modifiers = modifiers;
        }

        /// <summary>
        /// Only the low 32 bits are kept. The key sits in their high 16 bits and the modifiers in
        /// the low 16, so 0x00410002 gives Key 0x41 and Modifiers 2.
        /// </summary>
        public HotKeyEventArgs(IntPtr hotKeyParam)
        {
            uint param = (uint)hotKeyParam.ToInt64();
            Key = (Keys)((param & 0xffff0000) >> 16);
            Modifiers = (KeyModifiers)(param & 0x0000ffff);
        }
    }
}
