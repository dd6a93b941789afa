using UnityEngine;

namespace SolviRa
{
    // The widget's own narrow progress bar: a 3-slice frame strip with a fill strip inside,
    // so the frame scales to any width with its ends drawn at 1:1.
    internal static class ThinProgress
    {
        private const int Height = 12;   // track height
        private const int Inset = 2;     // the track's gap around the fill

        private static Texture2D frame, fill;

        internal static void Initialize(GUIStyle background, GUIStyle foreground)
        {
            frame = background.normal.background;
            fill = foreground.normal.background;
            if (frame == null || fill == null) throw new System.InvalidOperationException("Achievement artwork missing");
        }

        // the track's width minus the two insets, times value/goal, at least one pixel once started
        internal static int FilledPixels(int width, int value, int goal)
        {
            var meter = Mathf.Max(0, width - Inset * 2);
            if (value <= 0 || goal <= 0 || meter == 0) return 0;
            return Mathf.Clamp(Mathf.RoundToInt(meter * Mathf.Clamp01((float)value / goal)), 1, meter);
        }

        private static void Column(Rect r, Texture2D texture, float u, float uw, int edge)
        {
            var uh = (float)edge / texture.height;
            GUI.DrawTextureWithTexCoords(new Rect(r.x, r.y, r.width, (float)edge), texture, new Rect(u, 1 - uh, uw, uh));
            if (r.height > edge * 2)
                GUI.DrawTextureWithTexCoords(new Rect(r.x, r.y + edge, r.width, r.height - edge * 2), texture, new Rect(u, uh, uw, 1 - uh * 2));
            GUI.DrawTextureWithTexCoords(new Rect(r.x, r.yMax - edge, r.width, (float)edge), texture, new Rect(u, 0, uw, uh));
        }

        // a 3-slice strip across r: the cap pixel columns at both ends whole, the middle
        // scaled between them; narrower than both caps it squeezes from one centre column
        private static void Strip(Rect r, Texture2D texture, int cap, int edge)
        {
            if (r.width <= 0) return;
            var full = (float)texture.width;
            if (r.width < cap * 2) { Column(r, texture, Mathf.Floor(full / 2) / full, 1f / full, edge); return; }
            Column(new Rect(r.x, r.y, cap, r.height), texture, 0, (float)cap / full, edge);
            var mid = r.width - cap * 2;
            if (mid > 0) Column(new Rect(r.x + cap, r.y, mid, r.height), texture, (float)cap / full, (float)(full - cap * 2) / full, edge);
            Column(new Rect(r.xMax - cap, r.y, cap, r.height), texture, (float)(full - cap) / full, (float)cap / full, edge);
        }

        // in the game's Halloween look the game's own bar fill replaces the stock one
        private static Texture2D Fill()
        {
            bool known;
            if (GameLook.Word(out known) && known)
            {
                var holidays = GameLook.BarFill(fill);
                if (holidays != null) return holidays;
            }
            return fill;
        }

        // EventType.Repaint only
        internal static void Draw(Rect rect, int value, int goal)
        {
            if (Event.current.type != EventType.Repaint) return;
            var width = Mathf.RoundToInt(rect.width);
            if (width < 16 || rect.height < Height || frame == null || fill == null) return;
            var track = new Rect(Mathf.Round(rect.x), Mathf.Round(rect.y + (rect.height - Height) / 2f), width, Height);
            Strip(track, frame, 8, 4);
            var filled = FilledPixels(width, value, goal);
            if (filled > 0) Strip(new Rect(track.x + Inset, track.y + Inset, filled, 8), Fill(), 3, 2);
        }
    }
}
