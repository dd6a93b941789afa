/*
 * Draws a centred 755 by 454 panel with a title bar, a header and a scrollable grid of ability
 * cards taken from q.Instance.ShowedList, two cards to a row. A click on a card's cost button goes
 * to q.Instance.Buy. OnGUI and DrawPanel build the same layout, call for call, and both read and
 * write the one static scrollPosition, so the scroll offset lasts between frames and is shared by
 * whichever of them draws. Unity runs IMGUI code several times per frame for layout and repaint,
 * so ShowedList must give the same cards on every pass of a frame.
 */
using CCNetcodeRuntime;

public class GUIAbility : UnityEngine.MonoBehaviour
{
	/// <summary>
	/// BeginScrollView returns the new offset, which is fed back on the next call. Because the
	/// field is static, the offset outlives any instance and is common to both drawing methods.
	/// </summary>
	private static UnityEngine.Vector2 scrollPosition = UnityEngine.Vector2.zero;
	public GUIAbility()
	{
	}

	/// <summary>
	/// Builds the panel from nested horizontal and vertical groups. Every Begin is matched by an
	/// End before returning, including the row groups the loop opens only on some cards, because
	/// unbalanced groups make Unity's layout report an error.
	/// </summary>
	public static void OnGUI()
	{
		// Flexible space on both sides of the fixed-width column centres the panel horizontally.
		UnityEngine.GUILayout.BeginHorizontal(UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
		UnityEngine.GUILayout.FlexibleSpace();
		UnityEngine.GUILayout.BeginVertical(UnityEngine.GUIContent.none, ep.Backgound.GetStyle(扸.嶣), new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Width(755f), CCNetcodeRuntime.LayoutOptions.Height(454f) });
		UnityEngine.GUILayout.BeginHorizontal(UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
		UnityEngine.GUILayout.BeginHorizontal(UnityEngine.GUIContent.none, ep.Backgound.GetStyle(扸.塋), CCNetcodeRuntime.LayoutOptions.None);
		UnityEngine.GUILayout.Label(LanguageManager.GetText(扸.帶), ep.Text.GetStyle(扸.塋), CCNetcodeRuntime.LayoutOptions.None);
		// GetLastRect gives the rect of the title label just drawn, so this call must come
		// straight after that label for the shadow to line up with it.
		eq.TextShadow(UnityEngine.GUILayoutUtility.GetLastRect(), LanguageManager.GetText(扸.帶), ep.Text.GetStyle(扸.塋), ep.Text.GetStyle(扸.塌));
		UnityEngine.GUILayout.EndHorizontal();
		// Pushes the title block to the left end of the header row.
		UnityEngine.GUILayout.FlexibleSpace();
		UnityEngine.GUILayout.EndHorizontal();
		CCNetcodeRuntime.ThemeUi.PanelHeader();
		UnityEngine.GUILayout.Label(UnityEngine.GUIContent.none, ep.Separators.GetStyle(扸.峿), new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Height(1f) });
		UnityEngine.GUILayout.Space(3f);
		UnityEngine.GUILayout.BeginHorizontal(UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
		UnityEngine.GUILayout.Space(2f);
		// The vertical scrollbar is always shown and the horizontal one never is. The view is at
		// least 378 high, inside the panel's 454.
		scrollPosition = UnityEngine.GUILayout.BeginScrollView(scrollPosition, false, true, new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.MinHeight(378f) });
		int index = 0;
		// The list's struct enumerator throws on MoveNext if ShowedList changes while this loop is
		// running.
		System.Collections.Generic.List<p>.Enumerator enumerator = q.Instance.ShowedList.GetEnumerator();
		try
		{
			while (enumerator.MoveNext())
			{
				p ability = enumerator.Current;
				// An even index opens a new row, so cards pair up. With 3 cards, cards 0 and 1
				// share the first row and card 2 opens the second.
				if (index % 2 == 0)
				{
					UnityEngine.GUILayout.Space(7f);
					UnityEngine.GUILayout.BeginHorizontal(UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
				}
				UnityEngine.GUILayout.Space(13f);
				// Each card is 344 by 102. With its 13 of leading space, two cards take 714 of the
				// panel's 755 width.
				UnityEngine.GUILayout.BeginHorizontal(UnityEngine.GUIContent.none, ep.Backgound.GetStyle(扸.塍), new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Width(344f), CCNetcodeRuntime.LayoutOptions.Height(102f) });
				UnityEngine.GUILayout.Label(ability.Ico, UnityEngine.GUIStyle.none, new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Width(97f), CCNetcodeRuntime.LayoutOptions.Height(85f) });
				UnityEngine.GUILayout.Space(6f);
				UnityEngine.GUILayout.BeginVertical(UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
				// The minimum height of 51 holds the cost row in place when the second description
				// line is missing.
				UnityEngine.GUILayout.BeginVertical(UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none, new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.MinHeight(51f) });
				UnityEngine.GUILayout.BeginHorizontal(UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
				UnityEngine.GUILayout.Label(ability.Name, ep.Text.GetStyle(扸.嶙), CCNetcodeRuntime.LayoutOptions.None);
				UnityEngine.GUILayout.EndHorizontal();
				UnityEngine.GUILayout.Space(5f);
				// Before purchase, the prefix text is followed by a localised placeholder rather
				// than the card's own description.
				UnityEngine.GUILayout.Label(string.Concat(LanguageManager.GetText(扸.建), (!ability.IsBuyed ? LanguageManager.GetText(扸.廻) : ability.Description)), ep.Text.GetStyle(扸.嶛), CCNetcodeRuntime.LayoutOptions.None);
				UnityEngine.GUILayout.Space(5f);
				// The second description line is drawn only when ability.o is set. Before purchase
				// it repeats this card's description; after purchase it shows the description of
				// ability.o.
				if (ability.o != null)
				{
					if (!ability.IsBuyed)
					{
						UnityEngine.GUILayout.Label(string.Concat(LanguageManager.GetText(扸.廼), ability.Description), ep.Text.GetStyle(扸.嶝), CCNetcodeRuntime.LayoutOptions.None);
					}
					else
					{
						UnityEngine.GUILayout.Label(string.Concat(LanguageManager.GetText(扸.廼), ability.o.Description), ep.Text.GetStyle(扸.嶝), CCNetcodeRuntime.LayoutOptions.None);
					}
				}
				UnityEngine.GUILayout.EndVertical();
				UnityEngine.GUILayout.BeginHorizontal(UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none, new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Height(33f) });
				if (!ability.IsBuyed)
				{
					UnityEngine.GUILayout.Label(UnityEngine.GUIContent.none, ep.Ico.GetStyle(扸.廽), new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Width(143f), CCNetcodeRuntime.LayoutOptions.Height(19f) });
				}
				else
				{
					// The style key is a fixed prefix with the level number appended, so Level 3
					// picks the key ending in "3".
					UnityEngine.GUILayout.Label(UnityEngine.GUIContent.none, ep.Ico.GetStyle(string.Concat(扸.廾, ability.Level.ToString())), new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Width(143f), CCNetcodeRuntime.LayoutOptions.Height(19f) });
				}
				UnityEngine.GUILayout.Space(4f);
				// A card not yet bought offers itself for purchase. A bought card offers ability.o
				// instead, and when ability.o is null the && stops before GUILayout.Button, so no
				// button is drawn.
				if (!ability.IsBuyed)
				{
					uint cost = ability.Cost.TimePVCost;
					// GUILayout.Button returns true only on the event in which it was clicked, so
					// Buy runs once per click.
					if (UnityEngine.GUILayout.Button(cost.ToString(), ep.Button.GetStyle(扸.嶢), new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Width(82f), CCNetcodeRuntime.LayoutOptions.Height(33f) }))
					{
						q.Instance.Buy(ability);
					}
				}
				else if (ability.o != null && UnityEngine.GUILayout.Button(ability.o.Cost.TimePVCost.ToString(), ep.Button.GetStyle(扸.嶢), new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Width(82f), CCNetcodeRuntime.LayoutOptions.Height(33f) }))
				{
					q.Instance.Buy(ability.o);
				}
				UnityEngine.GUILayout.EndHorizontal();
				UnityEngine.GUILayout.EndVertical();
				UnityEngine.GUILayout.EndHorizontal();
				// After the increment, the row closes when it holds two cards or when this card
				// was the last. With 3 cards: after card 1, index is 2 and the row closes; after
				// card 2, index is 3, equal to Count, so the half-filled row closes as well.
				index++;
				if (index % 2 == 0 || index >= q.Instance.ShowedList.Count)
				{
					UnityEngine.GUILayout.EndHorizontal();
					UnityEngine.GUILayout.Space(7f);
				}
			}
		}
		finally
		{
			((System.IDisposable)enumerator).Dispose();
		}
		// With an empty list the loop never opens a row, so closing goes straight to the scroll
		// view.
		UnityEngine.GUILayout.EndScrollView();
		UnityEngine.GUILayout.Space(5f);
		UnityEngine.GUILayout.EndHorizontal();
		UnityEngine.GUILayout.EndVertical();
		UnityEngine.GUILayout.FlexibleSpace();
		// Closes the outer centring row opened at the start.
		UnityEngine.GUILayout.EndHorizontal();
	}

	/// <summary>
	/// Lays out the same panel as OnGUI, with the same sizes, styles and Buy calls, and writes the
	/// same static scrollPosition.
	/// </summary>
	public static void DrawPanel()
	{
		UnityEngine.GUILayout.BeginHorizontal(UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
		UnityEngine.GUILayout.FlexibleSpace();
		UnityEngine.GUILayout.BeginVertical(UnityEngine.GUIContent.none, ep.Backgound.GetStyle(扸.嶣), new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Width(755f), CCNetcodeRuntime.LayoutOptions.Height(454f) });
		UnityEngine.GUILayout.BeginHorizontal(UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
		UnityEngine.GUILayout.BeginHorizontal(UnityEngine.GUIContent.none, ep.Backgound.GetStyle(扸.塋), CCNetcodeRuntime.LayoutOptions.None);
		UnityEngine.GUILayout.Label(LanguageManager.GetText(扸.帶), ep.Text.GetStyle(扸.塋), CCNetcodeRuntime.LayoutOptions.None);
		// Must directly follow the title label, because GetLastRect reads the rect of the last
		// element laid out.
		eq.TextShadow(UnityEngine.GUILayoutUtility.GetLastRect(), LanguageManager.GetText(扸.帶), ep.Text.GetStyle(扸.塋), ep.Text.GetStyle(扸.塌));
		UnityEngine.GUILayout.EndHorizontal();
		UnityEngine.GUILayout.FlexibleSpace();
		UnityEngine.GUILayout.EndHorizontal();
		CCNetcodeRuntime.ThemeUi.PanelHeader();
		UnityEngine.GUILayout.Label(UnityEngine.GUIContent.none, ep.Separators.GetStyle(扸.峿), new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Height(1f) });
		UnityEngine.GUILayout.Space(3f);
		UnityEngine.GUILayout.BeginHorizontal(UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
		UnityEngine.GUILayout.Space(2f);
		// The returned offset is stored straight back into the shared field, so scrolling here
		// also moves OnGUI's view.
		scrollPosition = UnityEngine.GUILayout.BeginScrollView(scrollPosition, false, true, new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.MinHeight(378f) });
		int index = 0;
		System.Collections.Generic.List<p>.Enumerator enumerator = q.Instance.ShowedList.GetEnumerator();
		try
		{
			while (enumerator.MoveNext())
			{
				p ability = enumerator.Current;
				// Rows open on even indices, pairing cards as in OnGUI.
				if (index % 2 == 0)
				{
					UnityEngine.GUILayout.Space(7f);
					UnityEngine.GUILayout.BeginHorizontal(UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
				}
				UnityEngine.GUILayout.Space(13f);
				UnityEngine.GUILayout.BeginHorizontal(UnityEngine.GUIContent.none, ep.Backgound.GetStyle(扸.塍), new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Width(344f), CCNetcodeRuntime.LayoutOptions.Height(102f) });
				UnityEngine.GUILayout.Label(ability.Ico, UnityEngine.GUIStyle.none, new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Width(97f), CCNetcodeRuntime.LayoutOptions.Height(85f) });
				UnityEngine.GUILayout.Space(6f);
				UnityEngine.GUILayout.BeginVertical(UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
				UnityEngine.GUILayout.BeginVertical(UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none, new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.MinHeight(51f) });
				UnityEngine.GUILayout.BeginHorizontal(UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
				UnityEngine.GUILayout.Label(ability.Name, ep.Text.GetStyle(扸.嶙), CCNetcodeRuntime.LayoutOptions.None);
				UnityEngine.GUILayout.EndHorizontal();
				UnityEngine.GUILayout.Space(5f);
				UnityEngine.GUILayout.Label(string.Concat(LanguageManager.GetText(扸.建), (!ability.IsBuyed ? LanguageManager.GetText(扸.廻) : ability.Description)), ep.Text.GetStyle(扸.嶛), CCNetcodeRuntime.LayoutOptions.None);
				UnityEngine.GUILayout.Space(5f);
				// When ability.o is null the second description line is left out, and only the 51
				// minimum height keeps the cost row in place.
				if (ability.o != null)
				{
					if (!ability.IsBuyed)
					{
						UnityEngine.GUILayout.Label(string.Concat(LanguageManager.GetText(扸.廼), ability.Description), ep.Text.GetStyle(扸.嶝), CCNetcodeRuntime.LayoutOptions.None);
					}
					else
					{
						UnityEngine.GUILayout.Label(string.Concat(LanguageManager.GetText(扸.廼), ability.o.Description), ep.Text.GetStyle(扸.嶝), CCNetcodeRuntime.LayoutOptions.None);
					}
				}
				UnityEngine.GUILayout.EndVertical();
				UnityEngine.GUILayout.BeginHorizontal(UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none, new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Height(33f) });
				if (!ability.IsBuyed)
				{
					UnityEngine.GUILayout.Label(UnityEngine.GUIContent.none, ep.Ico.GetStyle(扸.廽), new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Width(143f), CCNetcodeRuntime.LayoutOptions.Height(19f) });
				}
				else
				{
					// The level number is appended to the key prefix to choose the icon style.
					UnityEngine.GUILayout.Label(UnityEngine.GUIContent.none, ep.Ico.GetStyle(string.Concat(扸.廾, ability.Level.ToString())), new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Width(143f), CCNetcodeRuntime.LayoutOptions.Height(19f) });
				}
				UnityEngine.GUILayout.Space(4f);
				if (!ability.IsBuyed)
				{
					uint cost = ability.Cost.TimePVCost;
					if (UnityEngine.GUILayout.Button(cost.ToString(), ep.Button.GetStyle(扸.嶢), new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Width(82f), CCNetcodeRuntime.LayoutOptions.Height(33f) }))
					{
						q.Instance.Buy(ability);
					}
				}
				else if (ability.o != null && UnityEngine.GUILayout.Button(ability.o.Cost.TimePVCost.ToString(), ep.Button.GetStyle(扸.嶢), new UnityEngine.GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Width(82f), CCNetcodeRuntime.LayoutOptions.Height(33f) }))
				{
					// Reached only for a bought card whose ability.o is set and whose button was
					// clicked on this event.
					q.Instance.Buy(ability.o);
				}
				UnityEngine.GUILayout.EndHorizontal();
				UnityEngine.GUILayout.EndVertical();
				UnityEngine.GUILayout.EndHorizontal();
				index++;
				// Closes a row after every second card, or after the final card when Count is odd.
				if (index % 2 == 0 || index >= q.Instance.ShowedList.Count)
				{
					UnityEngine.GUILayout.EndHorizontal();
					UnityEngine.GUILayout.Space(7f);
				}
			}
		}
		finally
		{
			((System.IDisposable)enumerator).Dispose();
		}
		// All rows are closed by now, so the scroll view, padding row, panel column and centring
		// row close in the reverse order of opening.
		UnityEngine.GUILayout.EndScrollView();
		UnityEngine.GUILayout.Space(5f);
		UnityEngine.GUILayout.EndHorizontal();
		UnityEngine.GUILayout.EndVertical();
		UnityEngine.GUILayout.FlexibleSpace();
		UnityEngine.GUILayout.EndHorizontal();
	}
}
