/*
 * Draws an achievement window with Unity's immediate-mode GUILayout: a centered 755 by 454 panel
 * holding a shadowed title, a one-pixel separator, and a scroll view that lays out every entry of
 * AchievementManager's shown list as cards, two per row. Each card shows the icon, name, level
 * markers and description. It then shows either a completion text, or the current level with its
 * reward. Below that comes either a required-level notice or a progress bar. OnGUIOrganized and
 * OnGUI build the same layout and share one static scroll position, so both must be called inside
 * an OnGUI pass.
 */
using UnityEngine;
using CCNetcodeRuntime;
using GUIEffects = eq;
using UserManager = ie;

public class GUIAchievement : MonoBehaviour {
	/// <summary>
	/// Scroll offset fed into BeginScrollView on each pass and replaced by its result; being
	/// static, it outlives any one instance, and both drawing methods read and write it, so the
	/// list keeps its scroll between frames.
	/// </summary>
	static Vector2 scrollViewVector = Vector2.zero;
	public static void OnGUIOrganized () {
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
		{
			// Flexible spaces on both sides of the fixed-width panel center it horizontally in
			// whatever area the caller has opened.
			GUILayout.FlexibleSpace();

			GUILayout.BeginVertical(GUIContent.none, ep.Backgound.GetStyle(扸.嶣), LayoutOptions.Width(755f), LayoutOptions.Height(454f));
			{
				GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
				{
					GUILayout.BeginHorizontal(GUIContent.none, ep.Backgound.GetStyle(扸.塋), LayoutOptions.None);
					{
						GUILayout.Label(LanguageManager.GetText(扸.嶪), ep.Text.GetStyle(扸.塋), LayoutOptions.None);
						// Called directly after the title label because GetLastRect returns the
						// rect of the most recently laid-out element; the same text and title
						// style are passed along with a second style.
						GUIEffects.TextShadow(GUILayoutUtility.GetLastRect(), LanguageManager.GetText(扸.嶪), ep.Text.GetStyle(扸.塋), ep.Text.GetStyle(扸.塌));
					}
					GUILayout.EndHorizontal();

					GUILayout.FlexibleSpace();
				}
				GUILayout.EndHorizontal();

				GUILayout.Label(GUIContent.none, ep.Separators.GetStyle(扸.峿), LayoutOptions.Height(1f));
				GUILayout.Space(3f);

				GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
				{
					GUILayout.Space(2f);

					// The two bools request no forced horizontal bar and an always-visible
					// vertical bar; MinHeight 378 keeps the area tall even with few cards.
					scrollViewVector = GUILayout.BeginScrollView (scrollViewVector, false, true, LayoutOptions.MinHeight (378f));
					{
						// count numbers the cards drawn so far; an even count before a card opens
						// a new horizontal row, so cards pair up left and right.
						int count = 0;
						foreach(var x in AchievementManager.get_Instance().get_ShowedList()) {
							if(count % 2 == 0) {
								GUILayout.Space(7f);
								GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
							}
							GUILayout.Space(13f);

							// Card body fixed at 344 by 101; with 13 units of leading space each,
							// a full row takes 2 × (13 + 344) = 714 units of the 755-wide panel.
							GUILayout.BeginHorizontal(GUIContent.none, ep.Backgound.GetStyle(扸.塍), LayoutOptions.Width(344f), LayoutOptions.Height(101f));
							{
								GUILayout.Label(x.get_Ico(), GUIStyle.none, LayoutOptions.Width(97f), LayoutOptions.Height(85f));

								GUILayout.Space(6f);
	
								GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.None);
								{
									GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.MinHeight(70f));
									{
										GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
										{
											GUILayout.Label (x.get_Name(), ep.Text.GetStyle(扸.嶙), LayoutOptions.None);

											GUILayout.FlexibleSpace();
											
											// A complete achievement at its top level gets
											// MaxLevel markers, all in the first style. Otherwise
											// markers below the current level use the first style
											// and the rest use the second. For example, with
											// MaxLevel 3 and Level 2, marker 1 is first-style and
											// markers 2 and 3 are second-style. A MaxLevel of zero
											// or less draws no markers.
											if(x.get_Complete () && x.get_Level () == x.get_MaxLevel()) {
												for(int i = 1; i <= x.get_MaxLevel(); i++) {
													GUILayout.Label(GUIContent.none, ep.Label.GetStyle(扸.幗), LayoutOptions.None);
												}
											} else {
												for(int i = 1; i <= x.get_MaxLevel(); i++) {
													if(i < x.get_Level ())
														GUILayout.Label(GUIContent.none, ep.Label.GetStyle(扸.幗), LayoutOptions.None);
													else
														GUILayout.Label(GUIContent.none, ep.Label.GetStyle(扸.幘), LayoutOptions.None);
												}
											}
										}
										GUILayout.EndHorizontal();

										GUILayout.Space(5f);

										// MaxWidth 225 caps the description so it cannot push the
										// card wider.
										GUILayout.Label( x.get_Description(), ep.Text.GetStyle(扸.嶛), LayoutOptions.MaxWidth(225f));

										GUILayout.Space(5f);

										GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
										{
											// Same completion test as the markers: only when
											// complete and at MaxLevel is the fixed localized text
											// shown; otherwise the level is formatted into
											// localized text and followed by the reward's
											// ToString.
											if(x.get_Complete () && x.get_Level () == x.get_MaxLevel()) {
												GUILayout.Label (LanguageManager.GetText(扸.廷), ep.Text.GetStyle(扸.嶶), LayoutOptions.None);
											} else {
												GUILayout.Label (LanguageManager.GetTextFormat(扸.幜, x.get_Level()), ep.Text.GetStyle(扸.嶶), LayoutOptions.None);
												GUILayout.Space (4f);
												GUILayout.Label (x.get_Reward().ToString(), ep.Label.GetStyle(扸.嶽), LayoutOptions.None);
											}
										}
										GUILayout.EndHorizontal();
									}
									GUILayout.EndVertical();

									// When the achievement's required user level exceeds the
									// player's current level, a notice with that required level
									// replaces the progress bar; at an equal or lower requirement
									// the bar is shown.
									if(x.get_UserLvl() > UserManager.get_Level()) {
										GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
										{
											GUILayout.Label (LanguageManager.GetTextFormat(扸.廸, x.get_UserLvl()), ep.Text.GetStyle(扸.廹), LayoutOptions.None);
										}
										GUILayout.EndHorizontal();
									} else {
										GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
										{
											// Bar width 143; MaxValue and Value are converted to
											// float before being passed.
											GUIProgressBar.ProgressBar(143f, (float)x.get_MaxValue(), (float)x.get_Value(), 扸.嶡);
											
											GUILayout.Space (4f);
											
											// The raw Value and MaxValue are formatted with the
											// 扸.岺 format string beside the bar.
											GUILayout.Label (string.Format(扸.岺, x.get_Value(), x.get_MaxValue()), ep.Text.GetStyle(扸.嶷), LayoutOptions.None);
										}
										GUILayout.EndHorizontal();
									}
								}
								GUILayout.EndVertical();
							}
							GUILayout.EndHorizontal();

							count++;
							// Closes the row after every second card, or after the last card when
							// the count is odd. Tracing three cards: card 0 opens a row, count
							// becomes 1 and the row stays open; card 1 brings count to 2 and
							// closes it; card 2 opens a new row, and count 3 reaches Count,
							// closing the half-filled row. An empty list opens no rows.
							if(count % 2 == 0 || count >= AchievementManager.get_Instance().get_ShowedList().Count) {
								GUILayout.EndHorizontal();
								GUILayout.Space(7f);
							}
						}
					}
					// Every Begin in this method is closed in reverse order; the scroll view must
					// end before the enclosing horizontal group does.
					GUILayout.EndScrollView(); 

					GUILayout.Space (5f);
				}
				GUILayout.EndHorizontal();
			}
			GUILayout.EndVertical();

			GUILayout.FlexibleSpace();
		}
		GUILayout.EndHorizontal();
	}

	/// <summary>
	/// Builds the same panel as OnGUIOrganized, call for call, on the same static scroll position;
	/// the two stay alike only if both are edited together.
	/// </summary>
	public static void OnGUI () {
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
		{
			GUILayout.FlexibleSpace();
			
			GUILayout.BeginVertical(GUIContent.none, ep.Backgound.GetStyle(扸.嶣), LayoutOptions.Width(755f), LayoutOptions.Height(454f));
			{
				GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
				{
					GUILayout.BeginHorizontal(GUIContent.none, ep.Backgound.GetStyle(扸.塋), LayoutOptions.None);
					{
						GUILayout.Label(LanguageManager.GetText(扸.嶪), ep.Text.GetStyle(扸.塋), LayoutOptions.None);
						GUIEffects.TextShadow(GUILayoutUtility.GetLastRect(), LanguageManager.GetText(扸.嶪), ep.Text.GetStyle(扸.塋), ep.Text.GetStyle(扸.塌));
					}
					GUILayout.EndHorizontal();
					
					GUILayout.FlexibleSpace();
				}
				GUILayout.EndHorizontal();
				
				GUILayout.Label(GUIContent.none, ep.Separators.GetStyle(扸.峿), LayoutOptions.Height(1f));
				GUILayout.Space(3f);
				
				GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
				{
					GUILayout.Space(2f);
					
					scrollViewVector = GUILayout.BeginScrollView (scrollViewVector, false, true, LayoutOptions.MinHeight (378f));
					{
						int count = 0;
						// Same two-column pairing as above, driven by count and the list's Count.
						foreach(var x in AchievementManager.get_Instance().get_ShowedList()) {
							if(count % 2 == 0) {
								GUILayout.Space(7f);
								GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
							}
							GUILayout.Space(13f);
							
							GUILayout.BeginHorizontal(GUIContent.none, ep.Backgound.GetStyle(扸.塍), LayoutOptions.Width(344f), LayoutOptions.Height(101f));
							{
								GUILayout.Label(x.get_Ico(), GUIStyle.none, LayoutOptions.Width(97f), LayoutOptions.Height(85f));
								
								GUILayout.Space(6f);
								
								GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.None);
								{
									GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.MinHeight(70f));
									{
										GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
										{
											GUILayout.Label (x.get_Name(), ep.Text.GetStyle(扸.嶙), LayoutOptions.None);
											
											GUILayout.FlexibleSpace();
											
											if(x.get_Complete () && x.get_Level () == x.get_MaxLevel()) {
												for(int i = 1; i <= x.get_MaxLevel(); i++) {
													GUILayout.Label(GUIContent.none, ep.Label.GetStyle(扸.幗), LayoutOptions.None);
												}
											} else {
												// First style for levels below the current one,
												// second style from the current level up, unless
												// complete at MaxLevel.
												for(int i = 1; i <= x.get_MaxLevel(); i++) {
													if(i < x.get_Level ())
														GUILayout.Label(GUIContent.none, ep.Label.GetStyle(扸.幗), LayoutOptions.None);
													else
														GUILayout.Label(GUIContent.none, ep.Label.GetStyle(扸.幘), LayoutOptions.None);
												}
											}
										}
										GUILayout.EndHorizontal();
										
										GUILayout.Space(5f);
										
										GUILayout.Label( x.get_Description(), ep.Text.GetStyle(扸.嶛), LayoutOptions.MaxWidth(225f));
										
										GUILayout.Space(5f);
										
										GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
										{
											if(x.get_Complete () && x.get_Level () == x.get_MaxLevel()) {
												GUILayout.Label (LanguageManager.GetText(扸.廷), ep.Text.GetStyle(扸.嶶), LayoutOptions.None);
											} else {
												GUILayout.Label (LanguageManager.GetTextFormat(扸.幜, x.get_Level()), ep.Text.GetStyle(扸.嶶), LayoutOptions.None);
												GUILayout.Space (4f);
												GUILayout.Label (x.get_Reward().ToString(), ep.Label.GetStyle(扸.嶽), LayoutOptions.None);
											}
										}
										GUILayout.EndHorizontal();
									}
									GUILayout.EndVertical();
									
									// A required level above the player's shows the notice instead
									// of progress.
									if(x.get_UserLvl() > UserManager.get_Level()) {
										GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
										{
											GUILayout.Label (LanguageManager.GetTextFormat(扸.廸, x.get_UserLvl()), ep.Text.GetStyle(扸.廹), LayoutOptions.None);
										}
										GUILayout.EndHorizontal();
									} else {
										GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
										{
											GUIProgressBar.ProgressBar(143f, (float)x.get_MaxValue(), (float)x.get_Value(), 扸.嶡);
											
											GUILayout.Space (4f);
											
											GUILayout.Label (string.Format(扸.岺, x.get_Value(), x.get_MaxValue()), ep.Text.GetStyle(扸.嶷), LayoutOptions.None);
										}
										GUILayout.EndHorizontal();
									}
								}
								GUILayout.EndVertical();
							}
							GUILayout.EndHorizontal();
							
							count++;
							// Closes a row after each pair, or after a lone last card.
							if(count % 2 == 0 || count >= AchievementManager.get_Instance().get_ShowedList().Count) {
								GUILayout.EndHorizontal();
								GUILayout.Space(7f);
							}
						}
					}
					GUILayout.EndScrollView(); 
					
					GUILayout.Space (5f);
				}
				GUILayout.EndHorizontal();
			}
			GUILayout.EndVertical();
			
			GUILayout.FlexibleSpace();
		}
		GUILayout.EndHorizontal();
	}
}
