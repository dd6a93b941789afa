using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // The input line's state: its last pass and the lines typed before.
    public static partial class Chat
    {
        // The frame of the input line's last pass.
        private static int _fieldFrame = -1;

        private static int _armFrame = -1;

        private static readonly List<string> History = new List<string>();

        private static int _historyAt = -1;

        // The line typed (or pasted) before the first Up arrived: what Down on the
        // newest returns to.
        private static string _draft = "";
    }
}
