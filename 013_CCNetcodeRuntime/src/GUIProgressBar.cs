/*
 * Draws a horizontal progress bar with IMGUI layout: a track box of the given width holding a fill
 * label whose width is value scaled against max. Every overload without a skin argument forwards
 * to the five-argument ProgressBar with ep.ProgressBar, and the ones without a style prefix also
 * pass 扸.席. SkinnedProgressBar repeats the same steps on its own. Whichever skin is passed is
 * swapped into GUI.skin only while drawing and put back afterwards.
 */
using CCNetcodeRuntime;
using UnityEngine;

public class GUIProgressBar : MonoBehaviour
{
	public static void ProgressBar(float width, float max, float value, string mod)
	{
		GUIProgressBar.ProgressBar(width, max, value, ep.ProgressBar, mod);
	}

	public static void ProgressBar(float width, float max, float value, GUISkin skin, string mod)
	{
		// Remembers the current skin so it can be restored at the end; a null skin leaves GUI.skin
		// untouched and style names resolve in whatever skin is active.
		GUISkin previousSkin = null;
		if (skin != null)
		{
			previousSkin = GUI.skin;
			GUI.skin = skin;
		}
		// The fill is floored to whole pixels: width 200, max 100, value 37 gives floor(74) = 74.
		float fill = (float)Mathf.FloorToInt(width * value / max);
		// The fill style's left plus right border is the smallest width at which its border slices
		// still fit.
		float border = (float)(GUI.skin.GetStyle(mod + 扸.師).border.left + GUI.skin.GetStyle(mod + 扸.師).border.right);
		// Clamps the fill to the range from border to width minus border. With a border of 4 + 4 =
		// 8 and width 200, value 0 becomes 8 and a full bar becomes 192. If width is under twice
		// the border, the upper clamp runs last and wins.
		if (fill < border)
		{
			fill = border;
		}
		if (fill > width - border)
		{
			fill = width - border;
		}
		GUILayout.BeginHorizontal(GUIContent.none, mod + 扸.帬, new GUILayoutOption[]
		{
			LayoutOptions.Width(width)
		});
		GUILayout.Label(GUIContent.none, mod + 扸.師, new GUILayoutOption[]
		{
			LayoutOptions.Width(fill)
		});
		GUILayout.EndHorizontal();
		// Restores the caller's skin only when one was swapped in, so later GUI calls are not left
		// drawing with the bar's skin.
		if (previousSkin != null)
		{
			GUI.skin = previousSkin;
		}
	}

	public static void SkinnedProgressBar(float width, float max, float value, GUISkin skin, string mod)
	{
		GUISkin savedSkin = null;
		if (skin != null)
		{
			savedSkin = GUI.skin;
			GUI.skin = skin;
		}
		// Same steps as ProgressBar, but the fill style is fetched once and reused for the left
		// border.
		GUIStyle fillStyle = GUI.skin.GetStyle(mod + 扸.師);
		float filledWidth = (float)Mathf.FloorToInt(width * value / max);
		float minimumWidth = (float)(fillStyle.border.left + GUI.skin.GetStyle(mod + 扸.師).border.right);
		if (filledWidth < minimumWidth)
		{
			filledWidth = minimumWidth;
		}
		if (filledWidth > width - minimumWidth)
		{
			filledWidth = width - minimumWidth;
		}
		GUILayout.BeginHorizontal(GUIContent.none, mod + 扸.帬, new GUILayoutOption[]
		{
			LayoutOptions.Width(width)
		});
		GUILayout.Label(GUIContent.none, mod + 扸.師, new GUILayoutOption[]
		{
			LayoutOptions.Width(filledWidth)
		});
		GUILayout.EndHorizontal();
		if (savedSkin != null)
		{
			GUI.skin = savedSkin;
		}
	}

	public static void DefaultProgressBar(float width, float max, float value)
	{
		GUIProgressBar.ProgressBar(width, max, value, ep.ProgressBar, 扸.席);
	}

	public static void ProgressBar(float width, float max, float value)
	{
		GUIProgressBar.ProgressBar(width, max, value, ep.ProgressBar, 扸.席);
	}

	public static void StyledProgressBar(float width, float max, float value, string mod)
	{
		GUIProgressBar.ProgressBar(width, max, value, ep.ProgressBar, mod);
	}
}
