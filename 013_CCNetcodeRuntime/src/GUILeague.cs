/*
 * Draws a league standings panel with Unity's immediate-mode GUILayout, and both static methods
 * emit the same layout each time they are called. A row of fifteen league tabs sits at the top,
 * and clicking an unselected tab writes its number through set_LeagueIndex. Below the tabs, the
 * selected league's visible users are listed in a scroll view under a localized header. A footer
 * repeats the current user's own row and draws a league badge over it. The only state kept here is
 * the static scroll offset, which both methods read and write, so the list position carries across
 * frames and across the two entry points.
 */
using System.Collections.Generic;
using UnityEngine;
using LayoutOptions = CCNetcodeRuntime.LayoutOptions;

public class GUILeague : MonoBehaviour
{
	/// <summary>
	/// Static because both drawing methods are static. BeginScrollView takes the previous offset
	/// and returns the updated one, which is stored back on every call so scrolling persists
	/// between GUI passes.
	/// </summary>
	private static Vector2 scrollPosition = new Vector2(0f, 0f);

	public GUILeague()
	{
	}

	/// <summary>
	/// Builds the whole panel in one pass. Every Begin call below is closed by a matching End in
	/// the same call, because Unity requires layout groups to be balanced within each pass.
	/// </summary>
	public static void ckw()
	{
		fv.Init();
		// Flexible space on both sides of the fixed 755 by 454 panel, here and after it closes,
		// centers the panel horizontally.
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[0]);
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical(GUIContent.none, ep.Backgound.GetStyle(扸.嶣), new GUILayoutOption[] { LayoutOptions.Width(755f), LayoutOptions.Height(454f) });
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[0]);
		// Leagues are numbered 1 to 15 inclusive, so no tab is drawn for 0.
		for (short i = 1; i < 16; i = (short)(i + 1))
		{
			// Style names are built by appending the number to the 扸.帮 prefix. Tab 7, for example,
			// asks StatsLeague for that prefix followed by "7". The selected tab adds the 扸.嶴
			// suffix and is drawn as a non-clickable label on a highlighted background.
			if (fv.get_Instance().get_LeagueIndex() != i)
			{
				if (GUILayout.Button(GUIContent.none, ep.StatsLeague.GetStyle(string.Concat(扸.帮, i)), new GUILayoutOption[0]))
				{
					// Button returns true only during the click event, so code reading
					// get_LeagueIndex later in this pass or in later passes sees the new value.
					fv.get_Instance().set_LeagueIndex(i);
				}
			}
			else
			{
				GUILayout.BeginHorizontal(GUIContent.none, ep.Backgound.GetStyle(扸.塋), new GUILayoutOption[0]);
				GUILayout.Label(GUIContent.none, ep.StatsLeague.GetStyle(string.Concat(扸.帮, i, 扸.嶴)), new GUILayoutOption[0]);
				GUILayout.EndHorizontal();
			}
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.Label(GUIContent.none, ep.Separators.GetStyle(扸.峿), new GUILayoutOption[] { LayoutOptions.Height(1f) });
		// After the 11-point indent, the header widths 66, 310, 90, 90, 90 and 60 match the widths
		// of the labels in every data row and in the footer, which keeps the columns aligned.
		GUILayout.BeginHorizontal(GUIContent.none, ep.Backgound.GetStyle(扸.巽), new GUILayoutOption[] { LayoutOptions.Height(36f) });
		GUILayout.Space(11f);
		GUILayout.Label(LanguageManager.GetText(扸.峯), ep.Text.GetStyle(扸.巽), new GUILayoutOption[] { LayoutOptions.Width(66f) });
		GUILayout.Label(LanguageManager.GetText(扸.婫), ep.Text.GetStyle(扸.巽), new GUILayoutOption[] { LayoutOptions.Width(310f) });
		GUILayout.Label(LanguageManager.GetText(扸.巉), ep.Text.GetStyle(扸.巽), new GUILayoutOption[] { LayoutOptions.Width(90f) });
		GUILayout.Label(LanguageManager.GetText(扸.崱), ep.Text.GetStyle(扸.巽), new GUILayoutOption[] { LayoutOptions.Width(90f) });
		GUILayout.Label(LanguageManager.GetText(扸.崲), ep.Text.GetStyle(扸.巽), new GUILayoutOption[] { LayoutOptions.Width(90f) });
		GUILayout.Label(LanguageManager.GetText(扸.巊), ep.Text.GetStyle(扸.巽), new GUILayoutOption[] { LayoutOptions.Width(60f) });
		GUILayout.Space(34f);
		GUILayout.EndHorizontal();
		GUILayout.Label(GUIContent.none, ep.Separators.GetStyle(扸.峿), new GUILayoutOption[] { LayoutOptions.Height(1f) });
		GUILayout.Space(4f);
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[0]);
		GUILayout.Space(2f);
		GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, new GUILayoutOption[0]);
		// The arguments turn the horizontal bar off and always show the vertical bar, so the width
		// left for rows stays the same whether or not the list outgrows its 310-point height.
		GUILeague.scrollPosition = GUILayout.BeginScrollView(GUILeague.scrollPosition, false, true, new GUILayoutOption[] { LayoutOptions.Height(310f) });
		// When no league is selected, a single localized label as tall as the scroll area (310) is
		// shown instead of rows.
		if (fv.get_Instance().get_SelectedLeague() != null)
		{
			// The using block disposes the enumerator. Like any List enumerator, it throws if the
			// Users list is changed while rows are being drawn.
			using (List<mc>.Enumerator enumerator = fv.get_Instance().get_SelectedLeague().get_Users().GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					mc current = enumerator.Current;
					// Users whose Show is false get no row, spacing or separator at all.
					if (!current.get_Show())
					{
						continue;
					}
					GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, new GUILayoutOption[0]);
					GUILayout.Space(4f);
					// The row gets the 扸.帯 background only when its UserID equals ie.get_UserID();
					// otherwise it has no style.
					GUILayout.BeginHorizontal(GUIContent.none, (current.get_UserID() == ie.get_UserID() ? ep.Backgound.GetStyle(扸.帯) : GUIStyle.none), new GUILayoutOption[0]);
					GUILayout.Space(11f);
					GUILayout.Label(current.get_Place(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(66f) });
					// Flexible space on both sides of this 310-wide group centers the clan tag,
					// the name and the profile button inside the name column.
					GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[] { LayoutOptions.Width(310f) });
					GUILayout.FlexibleSpace();
					// The clan tag button exists only for a nonzero ClanID, and clicking it passes
					// that ID to cf.View.
					if (current.get_ClanID() != 0)
					{
						if (GUILayout.Button(RecoveryBootstrap.TagOnly(扸.帰, current.get_ClanName()), ep.Text.GetStyle(扸.帨), new GUILayoutOption[0]))
						{
							cf.View(current.get_ClanID());
						}
					}
					GUILayout.Label(current.get_Name(), ep.Text.GetStyle(扸.帨), new GUILayoutOption[0]);
					GUILayout.Space(5f);
					// Button is evaluated first in the condition, so the 32 by 32 button is drawn
					// on every row. A click on a row whose UserID is 0 does nothing.
					if (GUILayout.Button(GUIContent.none, ep.Button.GetStyle(扸.帩), new GUILayoutOption[] { LayoutOptions.Width(32f), LayoutOptions.Height(32f) }) && current.get_UserID() != 0)
					{
						lq.View(current.get_UserID());
					}
					GUILayout.FlexibleSpace();
					GUILayout.EndHorizontal();
					int num = current.get_Level();
					GUILayout.Label(num.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(90f) });
					num = current.get_Kill();
					GUILayout.Label(num.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(90f) });
					num = current.get_Death();
					GUILayout.Label(num.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(90f) });
					// Level, kills and deaths use the default int formatting, while KD uses the
					// 扸.帪 format string.
					float single = current.get_KD();
					GUILayout.Label(single.ToString(扸.帪), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(60f) });
					GUILayout.Space(4f);
					GUILayout.EndHorizontal();
					GUILayout.Space(4f);
					GUILayout.Label(GUIContent.none, ep.Separators.GetStyle(扸.峿), new GUILayoutOption[] { LayoutOptions.Height(1f) });
					GUILayout.EndVertical();
				}
			}
		}
		else
		{
			GUILayout.Label(LanguageManager.GetText(扸.帱), ep.Text.GetStyle(扸.嶨), new GUILayoutOption[] { LayoutOptions.Height(310f) });
		}
		// This flexible space keeps a short list pressed against the top of the scroll area.
		GUILayout.FlexibleSpace();
		GUILayout.EndScrollView();
		GUILayout.EndVertical();
		GUILayout.Space(5f);
		GUILayout.EndHorizontal();
		GUILayout.Space(4f);
		// The footer is a fixed 50-point block, and the flexible spaces above and below its
		// content center that content vertically.
		GUILayout.BeginVertical(GUIContent.none, ep.Backgound.GetStyle(扸.巽), new GUILayoutOption[] { LayoutOptions.Height(50f) });
		GUILayout.FlexibleSpace();
		// Without an instance or a current user, an empty centered label is drawn so the footer
		// keeps its height.
		if (fv.get_Instance() == null || fv.get_Instance().get_CurrentUser() == null)
		{
			GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[0]);
			GUILayout.FlexibleSpace();
			GUILayout.Label(GUIContent.none, GUIStyle.none, new GUILayoutOption[0]);
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
		}
		else
		{
			GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[0]);
			// The 40-point indent plus the 281-wide name column equals the 11-point indent plus
			// the 310-wide column above (40+66+281 = 11+66+310 = 387). This lines up the level,
			// kill, death and KD cells under the header.
			GUILayout.Space(40f);
			GUILayout.BeginHorizontal(GUIContent.none, ep.Backgound.GetStyle(扸.帯), new GUILayoutOption[0]);
			string place = fv.get_Instance().get_CurrentUser().get_Place();
			// When Place equals 扸.帲, the place cell is left blank, and the same comparison at the
			// end turns on the hover text over the badge.
			GUILayout.Label((place != 扸.帲 ? fv.get_Instance().get_CurrentUser().get_Place() : string.Empty), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(66f) });
			GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[] { LayoutOptions.Width(281f) });
			GUILayout.FlexibleSpace();
			if (fv.get_Instance().get_CurrentUser().get_ClanID() != 0)
			{
				if (GUILayout.Button(RecoveryBootstrap.TagOnly(扸.帰, fv.get_Instance().get_CurrentUser().get_ClanName()), ep.Text.GetStyle(扸.帨), new GUILayoutOption[0]))
				{
					cf.View(fv.get_Instance().get_CurrentUser().get_ClanID());
				}
			}
			GUILayout.Label(fv.get_Instance().get_CurrentUser().get_Name(), ep.Text.GetStyle(扸.帨), new GUILayoutOption[0]);
			GUILayout.Space(5f);
			if (GUILayout.Button(GUIContent.none, ep.Button.GetStyle(扸.帩), new GUILayoutOption[] { LayoutOptions.Width(32f), LayoutOptions.Height(32f) }) && fv.get_Instance().get_CurrentUser().get_UserID() != 0)
			{
				lq.View(fv.get_Instance().get_CurrentUser().get_UserID());
			}
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			int num2 = fv.get_Instance().get_CurrentUser().get_Level();
			GUILayout.Label(num2.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(90f) });
			num2 = fv.get_Instance().get_CurrentUser().get_Kill();
			GUILayout.Label(num2.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(90f) });
			num2 = fv.get_Instance().get_CurrentUser().get_Death();
			GUILayout.Label(num2.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(90f) });
			float single1 = fv.get_Instance().get_CurrentUser().get_KD();
			GUILayout.Label(single1.ToString(扸.帪), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(60f) });
			GUILayout.Space(29f);
			GUILayout.EndHorizontal();
			GUILayout.EndHorizontal();
			// Once both groups are closed, GetLastRect returns the outer footer row. The badge is
			// a 34 by 41 rect at that row's top-left, moved 3 points right and 4.5 up; a row at
			// (100, 400) gives a badge at (103, 395.5), overlapping the 40-point indent. During
			// the layout event Unity returns a placeholder rect here, so the position is
			// meaningful only on later events such as repaint.
			Rect lastRect = GUILayoutUtility.GetLastRect();
			lastRect.width = 34f;
			lastRect.height = 41f;
			lastRect.x = lastRect.x + 3f;
			lastRect.y = lastRect.y - 4.5f;
			// GUI.Label, unlike GUILayout, takes no layout space, so the badge overlays the row.
			// Its style name is the current user's League placed between the same prefix and 扸.嶴
			// suffix that a selected tab uses.
			GUI.Label(lastRect, GUIContent.none, ep.StatsLeague.GetStyle(string.Concat(扸.帮, fv.get_Instance().get_CurrentUser().get_League(), 扸.嶴)));
			if (fv.get_Instance().get_CurrentUser().get_Place() == 扸.帲)
			{
				// The hover text appears only when the place cell was blanked above.
				GUIHover.Hover(Event.current, LanguageManager.GetText(扸.帳), lastRect);
			}
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndVertical();
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
	}

	/// <summary>
	/// Emits the same layout, and reacts to the same clicks, as ckw, sharing its scroll offset.
	/// Keeping the two views identical means a layout change in one method must be repeated in the
	/// other.
	/// </summary>
	public static void OnGUI()
	{
		fv.Init();
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[0]);
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical(GUIContent.none, ep.Backgound.GetStyle(扸.嶣), new GUILayoutOption[] { LayoutOptions.Width(755f), LayoutOptions.Height(454f) });
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[0]);
		for (short i = 1; i < 16; i = (short)(i + 1))
		{
			// If get_LeagueIndex holds a value outside 1 to 15, no tab is highlighted and all
			// fifteen are drawn as buttons.
			if (fv.get_Instance().get_LeagueIndex() != i)
			{
				if (GUILayout.Button(GUIContent.none, ep.StatsLeague.GetStyle(string.Concat(扸.帮, i)), new GUILayoutOption[0]))
				{
					fv.get_Instance().set_LeagueIndex(i);
				}
			}
			else
			{
				GUILayout.BeginHorizontal(GUIContent.none, ep.Backgound.GetStyle(扸.塋), new GUILayoutOption[0]);
				GUILayout.Label(GUIContent.none, ep.StatsLeague.GetStyle(string.Concat(扸.帮, i, 扸.嶴)), new GUILayoutOption[0]);
				GUILayout.EndHorizontal();
			}
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.Label(GUIContent.none, ep.Separators.GetStyle(扸.峿), new GUILayoutOption[] { LayoutOptions.Height(1f) });
		GUILayout.BeginHorizontal(GUIContent.none, ep.Backgound.GetStyle(扸.巽), new GUILayoutOption[] { LayoutOptions.Height(36f) });
		GUILayout.Space(11f);
		GUILayout.Label(LanguageManager.GetText(扸.峯), ep.Text.GetStyle(扸.巽), new GUILayoutOption[] { LayoutOptions.Width(66f) });
		GUILayout.Label(LanguageManager.GetText(扸.婫), ep.Text.GetStyle(扸.巽), new GUILayoutOption[] { LayoutOptions.Width(310f) });
		GUILayout.Label(LanguageManager.GetText(扸.巉), ep.Text.GetStyle(扸.巽), new GUILayoutOption[] { LayoutOptions.Width(90f) });
		GUILayout.Label(LanguageManager.GetText(扸.崱), ep.Text.GetStyle(扸.巽), new GUILayoutOption[] { LayoutOptions.Width(90f) });
		GUILayout.Label(LanguageManager.GetText(扸.崲), ep.Text.GetStyle(扸.巽), new GUILayoutOption[] { LayoutOptions.Width(90f) });
		GUILayout.Label(LanguageManager.GetText(扸.巊), ep.Text.GetStyle(扸.巽), new GUILayoutOption[] { LayoutOptions.Width(60f) });
		GUILayout.Space(34f);
		GUILayout.EndHorizontal();
		GUILayout.Label(GUIContent.none, ep.Separators.GetStyle(扸.峿), new GUILayoutOption[] { LayoutOptions.Height(1f) });
		GUILayout.Space(4f);
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[0]);
		GUILayout.Space(2f);
		GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, new GUILayoutOption[0]);
		// The scroll view's 310-point height is the same height the empty-league label uses below,
		// so the panel keeps its size when no league is selected.
		GUILeague.scrollPosition = GUILayout.BeginScrollView(GUILeague.scrollPosition, false, true, new GUILayoutOption[] { LayoutOptions.Height(310f) });
		if (fv.get_Instance().get_SelectedLeague() != null)
		{
			using (List<mc>.Enumerator enumerator = fv.get_Instance().get_SelectedLeague().get_Users().GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					mc current = enumerator.Current;
					if (!current.get_Show())
					{
						continue;
					}
					GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, new GUILayoutOption[0]);
					GUILayout.Space(4f);
					// This is the same user match as the footer's 扸.帯 background, so a listed row
					// matching ie.get_UserID() looks like the footer row.
					GUILayout.BeginHorizontal(GUIContent.none, (current.get_UserID() == ie.get_UserID() ? ep.Backgound.GetStyle(扸.帯) : GUIStyle.none), new GUILayoutOption[0]);
					GUILayout.Space(11f);
					GUILayout.Label(current.get_Place(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(66f) });
					GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[] { LayoutOptions.Width(310f) });
					GUILayout.FlexibleSpace();
					if (current.get_ClanID() != 0)
					{
						if (GUILayout.Button(RecoveryBootstrap.TagOnly(扸.帰, current.get_ClanName()), ep.Text.GetStyle(扸.帨), new GUILayoutOption[0]))
						{
							cf.View(current.get_ClanID());
						}
					}
					GUILayout.Label(current.get_Name(), ep.Text.GetStyle(扸.帨), new GUILayoutOption[0]);
					GUILayout.Space(5f);
					// A click opens the profile view only for a nonzero UserID, but the button
					// still takes its 32 points of width in every row.
					if (GUILayout.Button(GUIContent.none, ep.Button.GetStyle(扸.帩), new GUILayoutOption[] { LayoutOptions.Width(32f), LayoutOptions.Height(32f) }) && current.get_UserID() != 0)
					{
						lq.View(current.get_UserID());
					}
					GUILayout.FlexibleSpace();
					GUILayout.EndHorizontal();
					int num = current.get_Level();
					GUILayout.Label(num.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(90f) });
					num = current.get_Kill();
					GUILayout.Label(num.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(90f) });
					num = current.get_Death();
					GUILayout.Label(num.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(90f) });
					float single = current.get_KD();
					GUILayout.Label(single.ToString(扸.帪), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(60f) });
					// The 4-point tail inside the scroll view, the header's 34-point tail and the
					// footer's 29-point tail each close their row on the right side.
					GUILayout.Space(4f);
					GUILayout.EndHorizontal();
					GUILayout.Space(4f);
					GUILayout.Label(GUIContent.none, ep.Separators.GetStyle(扸.峿), new GUILayoutOption[] { LayoutOptions.Height(1f) });
					GUILayout.EndVertical();
				}
			}
		}
		else
		{
			GUILayout.Label(LanguageManager.GetText(扸.帱), ep.Text.GetStyle(扸.嶨), new GUILayoutOption[] { LayoutOptions.Height(310f) });
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndScrollView();
		GUILayout.EndVertical();
		GUILayout.Space(5f);
		GUILayout.EndHorizontal();
		GUILayout.Space(4f);
		GUILayout.BeginVertical(GUIContent.none, ep.Backgound.GetStyle(扸.巽), new GUILayoutOption[] { LayoutOptions.Height(50f) });
		GUILayout.FlexibleSpace();
		if (fv.get_Instance() == null || fv.get_Instance().get_CurrentUser() == null)
		{
			GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[0]);
			GUILayout.FlexibleSpace();
			GUILayout.Label(GUIContent.none, GUIStyle.none, new GUILayoutOption[0]);
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
		}
		else
		{
			GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[0]);
			GUILayout.Space(40f);
			GUILayout.BeginHorizontal(GUIContent.none, ep.Backgound.GetStyle(扸.帯), new GUILayoutOption[0]);
			string place = fv.get_Instance().get_CurrentUser().get_Place();
			// The footer takes Place as a string and compares it with 扸.帲 exactly; any other
			// value, including an empty one, is printed as is.
			GUILayout.Label((place != 扸.帲 ? fv.get_Instance().get_CurrentUser().get_Place() : string.Empty), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(66f) });
			GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[] { LayoutOptions.Width(281f) });
			GUILayout.FlexibleSpace();
			if (fv.get_Instance().get_CurrentUser().get_ClanID() != 0)
			{
				if (GUILayout.Button(RecoveryBootstrap.TagOnly(扸.帰, fv.get_Instance().get_CurrentUser().get_ClanName()), ep.Text.GetStyle(扸.帨), new GUILayoutOption[0]))
				{
					cf.View(fv.get_Instance().get_CurrentUser().get_ClanID());
				}
			}
			GUILayout.Label(fv.get_Instance().get_CurrentUser().get_Name(), ep.Text.GetStyle(扸.帨), new GUILayoutOption[0]);
			GUILayout.Space(5f);
			if (GUILayout.Button(GUIContent.none, ep.Button.GetStyle(扸.帩), new GUILayoutOption[] { LayoutOptions.Width(32f), LayoutOptions.Height(32f) }) && fv.get_Instance().get_CurrentUser().get_UserID() != 0)
			{
				lq.View(fv.get_Instance().get_CurrentUser().get_UserID());
			}
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			int num2 = fv.get_Instance().get_CurrentUser().get_Level();
			GUILayout.Label(num2.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(90f) });
			num2 = fv.get_Instance().get_CurrentUser().get_Kill();
			GUILayout.Label(num2.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(90f) });
			num2 = fv.get_Instance().get_CurrentUser().get_Death();
			GUILayout.Label(num2.ToString(), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(90f) });
			float single1 = fv.get_Instance().get_CurrentUser().get_KD();
			GUILayout.Label(single1.ToString(扸.帪), ep.Text.GetStyle(扸.妏), new GUILayoutOption[] { LayoutOptions.Width(60f) });
			GUILayout.Space(29f);
			GUILayout.EndHorizontal();
			GUILayout.EndHorizontal();
			// This rect is taken from the finished footer row, so it must be read after both
			// EndHorizontal calls and before EndVertical closes the footer block.
			Rect lastRect = GUILayoutUtility.GetLastRect();
			lastRect.width = 34f;
			lastRect.height = 41f;
			lastRect.x = lastRect.x + 3f;
			lastRect.y = lastRect.y - 4.5f;
			GUI.Label(lastRect, GUIContent.none, ep.StatsLeague.GetStyle(string.Concat(扸.帮, fv.get_Instance().get_CurrentUser().get_League(), 扸.嶴)));
			// Hover is passed the current event, so it responds when the pointer is over the badge
			// rect computed above.
			if (fv.get_Instance().get_CurrentUser().get_Place() == 扸.帲)
			{
				GUIHover.Hover(Event.current, LanguageManager.GetText(扸.帳), lastRect);
			}
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndVertical();
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
	}
}
