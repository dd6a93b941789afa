/*
 * Returns either the GUIStyle it is given or a cached copy in which every state that showed the
 * stock background shows a picture loaded from Resources instead. The copy is rebuilt only when a
 * different stock instance arrives. Any failure latches the feature off for the rest of the
 * session, and from then on the stock style is always returned.
 */
using System;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Swaps the first loading window's picture for the halloween one while the
    // theme asks for it.  Anything unexpected turns it off and the stock picture stays.
    public static class LoadingLook
    {
        const string StockStyle = "firstLoading";
        const string PicturePath = "GUI/Icons/FirstLoadingHallowen";

        /// <summary>
        /// The instance the cached copy was built from. It is compared by reference, so a new but
        /// identical GUIStyle still triggers a rebuild.
        /// </summary>
        static GUIStyle _stock;
        static GUIStyle _halloween;
        /// <summary>
        /// Loaded once and reused by every later rebuild.
        /// </summary>
        static Texture2D _picture;
        /// <summary>
        /// Never reset once set, so a single failure keeps the stock picture until restart.
        /// </summary>
        static bool _off;

        public static GUIStyle Style(GUIStyle stock)
        {
            if (_off || stock == null || !GameTheme.LoadingHalloween) { return stock; }
            if (!ReferenceEquals(stock, _stock)) { Build(stock); }
            return _halloween ?? stock;
        }

        static void Build(GUIStyle stock)
        {
            _stock = stock;
            // Cleared first, so an early return cannot leave behind a copy built from an earlier
            // stock style.
            _halloween = null;
            try
            {
                if (stock.name != StockStyle)
                {
                    Off("the window's style is \"" + stock.name + "\", not firstLoading");
                    return;
                }
                if (_picture == null) { _picture = Resources.Load(PicturePath, typeof(Texture2D)) as Texture2D; }
                if (_picture == null)
                {
                    Off("no GUI/Icons/FirstLoadingHallowen in the game");
                    return;
                }
                Texture2D original = stock.normal.background;
                // The swap works on a new GUIStyle constructed from the stock one, and only that
                // new style is handed out.
                GUIStyle look = new GUIStyle(stock);
                GUIStyleState[] states =
                {
                    look.normal, look.hover, look.active, look.focused,
                    look.onNormal, look.onHover, look.onActive, look.onFocused
                };
                int swapped = 0;
                for (int i = 0; i < states.Length; i++)
                {
                    // Only the states that show the stock picture get the new one.
                    if (original != null && states[i].background == original)
                    {
                        states[i].background = _picture;
                        swapped++;
                    }
                }
                // Zero also covers a stock style whose normal state has no background, because the
                // loop then matches nothing.
                if (swapped == 0)
                {
                    Off("firstLoading has no picture");
                    return;
                }
                _halloween = look;
                Debug.Log("[CCNetcode] loading look: halloween, FirstLoadingHallowen " + _picture.width + "x" + _picture.height + " over firstLoading");
            }
            catch (Exception ex) { Off(ex.GetType().Name + ": " + ex.Message); }
        }

        static void Off(string why)
        {
            _off = true;
            _halloween = null;
            ClientLog.Early("[CCNetcode] loading look: " + why + ", the stock picture stays");
        }
    }
}
