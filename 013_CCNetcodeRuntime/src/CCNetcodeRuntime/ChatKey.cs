using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Ctrl as user32 reports it, reached through a method of its own.
    public static partial class Chat
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool CtrlKeyDown()
        {
            return (User32.GetAsyncKeyState(VkControl) & 0x8000) != 0;
        }

        private static class User32
        {
            [DllImport("user32.dll")]
            internal static extern short GetAsyncKeyState(int key);
        }
    }
}
