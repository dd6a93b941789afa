/*
 * Draws a centred rating panel with IMGUI layout. The panel has a shadowed title, a header row of
 * six localized column captions, and a fixed-height scroll list with one row per entry of
 * jy.UserList. Each row shows place, name with a button, level, kills, deaths and KD. OnGUI and
 * DrawRating run identical steps and share the static scroll position, so either one shows the
 * list scrolled where the other left it. Both must run inside an IMGUI event pass, since each
 * GUILayout call builds or reads layout for the current event.
 */
using System.Collections.Generic;
using CCNetcodeRuntime;
using UnityEngine;

public class GUIRating : MonoBehaviour
{
	public static void OnGUI()
	{
		// Flexible space on both sides of the 755 by 454 panel centres it horizontally in the
		// enclosing area.
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical(GUIContent.none, ep.Backgound.GetStyle(扸.嶣), new GUILayoutOption[]
		{
			LayoutOptions.Width(755f),
			LayoutOptions.Height(454f)
		});
		// The inner styled group shrinks to the caption, and the flexible space after it pushes
		// the title to the left edge.
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
		GUILayout.BeginHorizontal(GUIContent.none, ep.Backgound.GetStyle(扸.塋), LayoutOptions.None);
		GUILayout.Label(LanguageManager.GetText(扸.嶮), ep.Text.GetStyle(扸.塋), LayoutOptions.None);
		// GetLastRect returns the rectangle of the label drawn just before, so this call must
		// follow that label directly; any layout call in between would hand eq.TextShadow a
		// different rectangle.
		eq.TextShadow(GUILayoutUtility.GetLastRect(), LanguageManager.GetText(扸.嶮), ep.Text.GetStyle(扸.塋), ep.Text.GetStyle(扸.塌));
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		// A one-pixel-high empty label serves as a separator line.
		GUILayout.Label(GUIContent.none, ep.Separators.GetStyle(扸.峿), new GUILayoutOption[]
		{
			LayoutOptions.Height(1f)
		});
		// The header widths 66, 310, 90, 90, 90 and 60, after an 11 pixel lead-in, are the same
		// widths each list row uses; changing one side without the other misaligns the columns.
		GUILayout.BeginHorizontal(GUIContent.none, ep.Backgound.GetStyle(扸.巽), new GUILayoutOption[]
		{
			LayoutOptions.Height(36f)
		});
		GUILayout.Space(11f);
		GUILayout.Label(LanguageManager.GetText(扸.峯), ep.Text.GetStyle(扸.巽), new GUILayoutOption[]
		{
			LayoutOptions.Width(66f)
		});
		GUILayout.Label(LanguageManager.GetText(扸.婫), ep.Text.GetStyle(扸.巽), new GUILayoutOption[]
		{
			LayoutOptions.Width(310f)
		});
		GUILayout.Label(LanguageManager.GetText(扸.巉), ep.Text.GetStyle(扸.巽), new GUILayoutOption[]
		{
			LayoutOptions.Width(90f)
		});
		GUILayout.Label(LanguageManager.GetText(扸.崱), ep.Text.GetStyle(扸.巽), new GUILayoutOption[]
		{
			LayoutOptions.Width(90f)
		});
		GUILayout.Label(LanguageManager.GetText(扸.崲), ep.Text.GetStyle(扸.巽), new GUILayoutOption[]
		{
			LayoutOptions.Width(90f)
		});
		GUILayout.Label(LanguageManager.GetText(扸.巊), ep.Text.GetStyle(扸.巽), new GUILayoutOption[]
		{
			LayoutOptions.Width(60f)
		});
		// The header ends with 34 pixels of space while rows end with 4, and rows sit inside a
		// scroll view whose vertical bar is always shown.
		GUILayout.Space(34f);
		GUILayout.EndHorizontal();
		GUILayout.Label(GUIContent.none, ep.Separators.GetStyle(扸.峿), new GUILayoutOption[]
		{
			LayoutOptions.Height(1f)
		});
		GUILayout.Space(4f);
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
		GUILayout.Space(2f);
		GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.None);
		// The arguments false, true show the vertical bar always and the horizontal one only when
		// needed. The returned position is stored back on every call, so scrolling persists from
		// frame to frame.
		GUIRating.scrollPosition = GUILayout.BeginScrollView(GUIRating.scrollPosition, false, true, new GUILayoutOption[]
		{
			LayoutOptions.Height(340f)
		});
		// Rows follow the enumeration order of jy.UserList, and nothing is sorted here, so Place
		// is shown as stored. An empty list draws no rows and leaves only the flexible space
		// below.
		using (IEnumerator<mc> enumerator = jy.UserList.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				mc entry = enumerator.Current;
				GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.None);
				GUILayout.Space(4f);
				GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
				GUILayout.Space(11f);
				// Place, level, kills, deaths and KD share one text style; the name uses a
				// separate one.
				GUILayout.Label(entry.Place.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[]
				{
					LayoutOptions.Width(66f)
				});
				// Name and button sit in a 310 pixel group with flexible space on both sides,
				// which centres them in the name column.
				GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[]
				{
					LayoutOptions.Width(310f)
				});
				GUILayout.FlexibleSpace();
				GUILayout.Label(entry.Name, ep.Text.GetStyle(扸.帨), LayoutOptions.None);
				GUILayout.Space(5f);
				// Button is evaluated before the UserID test, so the button is drawn on every row,
				// including rows with UserID 0; the test only keeps lq.View from running for those
				// rows.
				if (GUILayout.Button(GUIContent.none, ep.Button.GetStyle(扸.帩), new GUILayoutOption[]
				{
					LayoutOptions.Width(32f),
					LayoutOptions.Height(32f)
				}) && entry.UserID != 0)
				{
					// Button returns true only in the event in which the click happens, so lq.View
					// runs once per click.
					lq.View(entry.UserID);
				}
				GUILayout.FlexibleSpace();
				GUILayout.EndHorizontal();
				int level = entry.Level;
				GUILayout.Label(level.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[]
				{
					LayoutOptions.Width(90f)
				});
				int kills = entry.Kill;
				GUILayout.Label(kills.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[]
				{
					LayoutOptions.Width(90f)
				});
				GUILayout.Label(entry.Death.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[]
				{
					LayoutOptions.Width(90f)
				});
				// KD is formatted with the format string 扸.帪, while the other numbers use plain
				// ToString.
				GUILayout.Label(entry.KD.ToString(扸.帪), ep.Text.GetStyle(扸.妏), new GUILayoutOption[]
				{
					LayoutOptions.Width(60f)
				});
				// The 4 pixel gaps around each row, plus the separator, set the vertical spacing
				// between entries.
				GUILayout.Space(4f);
				GUILayout.EndHorizontal();
				GUILayout.Space(4f);
				GUILayout.Label(GUIContent.none, ep.Separators.GetStyle(扸.峿), new GUILayoutOption[]
				{
					LayoutOptions.Height(1f)
				});
				GUILayout.EndVertical();
			}
		}
		// Flexible space after the rows keeps a short list at the top of the 340 pixel view.
		GUILayout.FlexibleSpace();
		// Each Begin call is closed by its End in reverse order; losing one pair while editing
		// makes GUILayout report a mismatched layout group.
		GUILayout.EndScrollView();
		GUILayout.EndVertical();
		GUILayout.Space(5f);
		GUILayout.EndHorizontal();
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
	}

	/// <summary>
	/// Repeats OnGUI step for step, so a layout change made in one method needs the same change in
	/// the other to keep them identical.
	/// </summary>
	public static void DrawRating()
	{
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical(GUIContent.none, ep.Backgound.GetStyle(扸.嶣), new GUILayoutOption[]
		{
			LayoutOptions.Width(755f),
			LayoutOptions.Height(454f)
		});
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
		GUILayout.BeginHorizontal(GUIContent.none, ep.Backgound.GetStyle(扸.塋), LayoutOptions.None);
		GUILayout.Label(LanguageManager.GetText(扸.嶮), ep.Text.GetStyle(扸.塋), LayoutOptions.None);
		eq.TextShadow(GUILayoutUtility.GetLastRect(), LanguageManager.GetText(扸.嶮), ep.Text.GetStyle(扸.塋), ep.Text.GetStyle(扸.塌));
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.Label(GUIContent.none, ep.Separators.GetStyle(扸.峿), new GUILayoutOption[]
		{
			LayoutOptions.Height(1f)
		});
		GUILayout.BeginHorizontal(GUIContent.none, ep.Backgound.GetStyle(扸.巽), new GUILayoutOption[]
		{
			LayoutOptions.Height(36f)
		});
		GUILayout.Space(11f);
		GUILayout.Label(LanguageManager.GetText(扸.峯), ep.Text.GetStyle(扸.巽), new GUILayoutOption[]
		{
			LayoutOptions.Width(66f)
		});
		GUILayout.Label(LanguageManager.GetText(扸.婫), ep.Text.GetStyle(扸.巽), new GUILayoutOption[]
		{
			LayoutOptions.Width(310f)
		});
		GUILayout.Label(LanguageManager.GetText(扸.巉), ep.Text.GetStyle(扸.巽), new GUILayoutOption[]
		{
			LayoutOptions.Width(90f)
		});
		GUILayout.Label(LanguageManager.GetText(扸.崱), ep.Text.GetStyle(扸.巽), new GUILayoutOption[]
		{
			LayoutOptions.Width(90f)
		});
		GUILayout.Label(LanguageManager.GetText(扸.崲), ep.Text.GetStyle(扸.巽), new GUILayoutOption[]
		{
			LayoutOptions.Width(90f)
		});
		GUILayout.Label(LanguageManager.GetText(扸.巊), ep.Text.GetStyle(扸.巽), new GUILayoutOption[]
		{
			LayoutOptions.Width(60f)
		});
		GUILayout.Space(34f);
		GUILayout.EndHorizontal();
		GUILayout.Label(GUIContent.none, ep.Separators.GetStyle(扸.峿), new GUILayoutOption[]
		{
			LayoutOptions.Height(1f)
		});
		GUILayout.Space(4f);
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
		GUILayout.Space(2f);
		GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.None);
		// Writes the same static scrollPosition as OnGUI; if both run in one frame, the later
		// call's value is the one kept.
		GUIRating.scrollPosition = GUILayout.BeginScrollView(GUIRating.scrollPosition, false, true, new GUILayoutOption[]
		{
			LayoutOptions.Height(340f)
		});
		using (IEnumerator<mc> enumerator = jy.UserList.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				mc entry = enumerator.Current;
				GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.None);
				GUILayout.Space(4f);
				GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
				GUILayout.Space(11f);
				GUILayout.Label(entry.Place.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[]
				{
					LayoutOptions.Width(66f)
				});
				GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[]
				{
					LayoutOptions.Width(310f)
				});
				GUILayout.FlexibleSpace();
				GUILayout.Label(entry.Name, ep.Text.GetStyle(扸.帨), LayoutOptions.None);
				GUILayout.Space(5f);
				if (GUILayout.Button(GUIContent.none, ep.Button.GetStyle(扸.帩), new GUILayoutOption[]
				{
					LayoutOptions.Width(32f),
					LayoutOptions.Height(32f)
				}) && entry.UserID != 0)
				{
					lq.View(entry.UserID);
				}
				GUILayout.FlexibleSpace();
				GUILayout.EndHorizontal();
				int level = entry.Level;
				GUILayout.Label(level.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[]
				{
					LayoutOptions.Width(90f)
				});
				int kills = entry.Kill;
				GUILayout.Label(kills.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[]
				{
					LayoutOptions.Width(90f)
				});
				GUILayout.Label(entry.Death.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[]
				{
					LayoutOptions.Width(90f)
				});
				GUILayout.Label(entry.KD.ToString(扸.帪), ep.Text.GetStyle(扸.妏), new GUILayoutOption[]
				{
					LayoutOptions.Width(60f)
				});
				GUILayout.Space(4f);
				GUILayout.EndHorizontal();
				GUILayout.Space(4f);
				GUILayout.Label(GUIContent.none, ep.Separators.GetStyle(扸.峿), new GUILayoutOption[]
				{
					LayoutOptions.Height(1f)
				});
				GUILayout.EndVertical();
			}
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndScrollView();
		GUILayout.EndVertical();
		GUILayout.Space(5f);
		GUILayout.EndHorizontal();
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
	}

	/// <summary>
	/// Shared by both drawing methods and kept between frames; it starts at the top of the list.
	/// </summary>
	private static Vector2 scrollPosition = new Vector2(0f, 0f);
}
