using System.Collections.Generic;

namespace CCNetcodeRuntime {
    // The theme pictures, base64 PNG by name. Each is a blank placeholder here.
    internal static partial class ThemeArt {
        private const string Blank = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR42mNgAAIAAAUAAen63NgAAAAASUVORK5CYII=";

        private static readonly Dictionary<string, string> Data = new Dictionary<string, string> {
            { "badge", Blank }, { "skull", Blank }, { "web", Blank }, { "ghost", Blank }
        };

        private static readonly Dictionary<string, UnityEngine.Texture2D> Loaded = new Dictionary<string, UnityEngine.Texture2D>();
    }
}
