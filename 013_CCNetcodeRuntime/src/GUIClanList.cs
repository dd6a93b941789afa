/*
 * Draws a centred 755 by 454 clan browser with Unity's immediate-mode GUILayout: a title bar with
 * page buttons, a search bar, a column header, a scrolling list of clan rows, and a footer for
 * buying join requests. OnGUI and DrawClanList lay out this panel with the same styles, sizes and
 * click handling. OnGUI routes spacing, number formatting and option arrays through
 * CCNetcodeRuntime.ClanRows, while DrawClanList calls GUILayout directly and builds every option
 * array on each run. Both read ClanManager and PlayerData afresh on every call and act on clicks
 * by calling ClanManager or setting ClanMenuState. The two static fields are shared by both
 * methods, so the scroll offset and search text carry over between redraws.
 */
using System.Collections.Generic;
using UnityEngine;
using MenuStyles = ep;
using GUIEffects = eq;
using PlayerData = ie;
using ClanManager = cf;
using Clan = bw;

/// <summary>
/// Declares no instance members; all state is in static fields and both drawing methods are static.
/// </summary>
public class GUIClanList : MonoBehaviour
{
	/// <summary>
	/// BeginScrollView takes this offset and returns the updated one, which is written back here
	/// every redraw so the list keeps its position; static, so the offset persists between calls to
	/// either method.
	/// </summary>
	private static Vector2 scrollPosition = new Vector2(0f, 0f);

	/// <summary>
	/// Starts empty, changes only while ClanManager.IsSearchInProgess is false, and is capped at 20
	/// characters by the TextField that edits it.
	/// </summary>
	private static string searchText = string.Empty;

	/// <summary>
	/// Lays out the whole panel once per call, so it must run inside a GUI event. Each option array
	/// comes from ClanRows.Kept(n); only when that yields null is a new array built and passed to
	/// ClanRows.Keep with the same n, and Keep's return value is used. Every call site passes its
	/// own n, 0 through 42, so a new site should take an unused number.
	/// </summary>
	public static void OnGUI()
	{
			// Outer row whose flexible spaces before and after the panel centre it horizontally.
			GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
			CCNetcodeRuntime.ClanRows.FlexibleSpace();
				// Fixed panel size; the six column widths used below add up to 66 + 276 + 85 + 85
				// + 90 + 110 = 712 of the 755 units.
				GUILayout.BeginVertical(GUIContent.none, MenuStyles.Backgound.GetStyle(扸.嶣), CCNetcodeRuntime.ClanRows.Kept(0) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
				{
							CCNetcodeRuntime.LayoutOptions.Width(755f),
							CCNetcodeRuntime.LayoutOptions.Height(454f)
				}, 0));
						// Title bar: the title group on the left, a flexible space, then the page
						// selector on the right.
						GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
						GUILayout.BeginHorizontal(GUIContent.none, MenuStyles.Backgound.GetStyle(扸.塋), CCNetcodeRuntime.LayoutOptions.None);
						GUILayout.Label(LanguageManager.GetText(扸.废), MenuStyles.Text.GetStyle(扸.塋), CCNetcodeRuntime.LayoutOptions.None);
						// Draws the title again at GetLastRect with a second style, so nothing may
						// be laid out between the label above and this call or the shadow lands on
						// the wrong rect.
						GUIEffects.TextShadow(GUILayoutUtility.GetLastRect(), LanguageManager.GetText(扸.废), MenuStyles.Text.GetStyle(扸.塋), MenuStyles.Text.GetStyle(扸.塌));
						GUILayout.EndHorizontal();
							CCNetcodeRuntime.ClanRows.FlexibleSpace();
						// A vertical group with a flexible space above its row pushes the page
						// selector to the bottom of the title bar.
						GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
							CCNetcodeRuntime.ClanRows.FlexibleSpace();
							GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, CCNetcodeRuntime.ClanRows.Kept(1) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
							{
										CCNetcodeRuntime.LayoutOptions.Height(37f)
							}, 1));
							CCNetcodeRuntime.ClanRows.Space(15f);
							GUILayout.Label(LanguageManager.GetText(扸.庠), MenuStyles.Text.GetStyle(扸.妯), CCNetcodeRuntime.ClanRows.Kept(2) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
							{
										CCNetcodeRuntime.LayoutOptions.Height(37f)
							}, 2));
								// One button per page from 1 up to the smaller of 10 and
								// ClanManager.MaxPage: MaxPage 4 gives buttons 1 to 4, MaxPage 25
								// gives only 1 to 10, and MaxPage 0 or below gives none.
								for (int i = 1; i <= 10 && i <= ClanManager.MaxPage; i++)
								{
										if (GUILayout.Button(CCNetcodeRuntime.ClanRows.Int(i), MenuStyles.Button.GetStyle(扸.堗), CCNetcodeRuntime.ClanRows.Kept(3) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
										{
														CCNetcodeRuntime.LayoutOptions.Height(27f),
														CCNetcodeRuntime.LayoutOptions.Width(27f)
										}, 3)))
										{
											// The click only stores the page number in
											// ClanManager.SelectedPage; nothing else in this
											// method reacts to it during this redraw.
											ClanManager.SelectedPage = i;
										}
									}
									CCNetcodeRuntime.ClanRows.Space(5f);
								CCNetcodeRuntime.ClanRows.Space(5f);
								// Icon-only button that asks ClanManager to refresh the list.
								if (GUILayout.Button(GUIContent.none, MenuStyles.Button.GetStyle(扸.帀), CCNetcodeRuntime.ClanRows.Kept(4) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
								{
											CCNetcodeRuntime.LayoutOptions.Width(32f),
											CCNetcodeRuntime.LayoutOptions.Height(32f)
								}, 4)))
								{
									ClanManager.CCRefreshClanList();
								}
							GUILayout.EndHorizontal();
							GUILayout.EndVertical();
						GUILayout.EndHorizontal();
							// A 1-high label styled as a separator between the title bar and the
							// search bar.
							GUILayout.Label(GUIContent.none, MenuStyles.Separators.GetStyle(扸.峿), CCNetcodeRuntime.ClanRows.Kept(5) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
							{
										CCNetcodeRuntime.LayoutOptions.Height(1f)
							}, 5));
							// Search bar; the leading flexible space right-aligns the prompt, the
							// field and the buttons.
							GUILayout.BeginHorizontal(GUIContent.none, MenuStyles.Backgound.GetStyle(扸.巽), CCNetcodeRuntime.ClanRows.Kept(6) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
							{
										CCNetcodeRuntime.LayoutOptions.Height(34f)
							}, 6));
								CCNetcodeRuntime.ClanRows.FlexibleSpace();
								GUILayout.Label(LanguageManager.GetText(扸.庡), MenuStyles.Text.GetStyle(扸.幯), CCNetcodeRuntime.LayoutOptions.None);
								CCNetcodeRuntime.ClanRows.Space(2f);
								// TextField returns the edited text with a maximum length of 20;
								// it is stored only when no search is running, so edits made
								// during a search are dropped and the field shows the old
								// searchText again on the next redraw.
								string chb = GUILayout.TextField(searchText, 20, MenuStyles.Main.GetStyle(扸.幰), CCNetcodeRuntime.ClanRows.Kept(7) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
								{
											CCNetcodeRuntime.LayoutOptions.Width(125f),
											CCNetcodeRuntime.LayoutOptions.Height(29f)
								}, 7));
								if (!ClanManager.IsSearchInProgess)
								{
									searchText = chb;
								}
								CCNetcodeRuntime.ClanRows.Space(2f);
								// The clear button appears only while search results are shown;
								// clicking it sets IsSearchResult false, so the list below falls
								// back to SelectedClanList.
								if (ClanManager.IsSearchResult)
								{
										if (GUILayout.Button(GUIContent.none, MenuStyles.Button.GetStyle(扸.広), CCNetcodeRuntime.ClanRows.Kept(8) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
										{
													CCNetcodeRuntime.LayoutOptions.Width(32f),
													CCNetcodeRuntime.LayoutOptions.Height(32f)
										}, 8)))
										{
											ClanManager.IsSearchResult = false;
										}
										CCNetcodeRuntime.ClanRows.Space(3f);
									}
									// Sends the current text, even if empty, and sets
									// IsSearchResult at once, so later in this same call the list
									// already reads ClanManager.SearchResult; while that is still
									// null the scroll view stays empty.
									if (GUILayout.Button(GUIContent.none, MenuStyles.Button.GetStyle(扸.幱), CCNetcodeRuntime.ClanRows.Kept(9) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
									{
												CCNetcodeRuntime.LayoutOptions.Width(32f),
												CCNetcodeRuntime.LayoutOptions.Height(32f)
									}, 9)))
									{
										ClanManager.Search(searchText);
										ClanManager.IsSearchResult = true;
									}
									CCNetcodeRuntime.ClanRows.Space(3f);
								GUILayout.EndHorizontal();
								// Column header; its widths 66, 276, 85, 85, 90 and 110 match the
								// cell widths of each row below, so headers stay over their cells
								// when any width is changed in both places.
								GUILayout.BeginHorizontal(GUIContent.none, MenuStyles.Backgound.GetStyle(扸.巽), CCNetcodeRuntime.ClanRows.Kept(10) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
								{
											CCNetcodeRuntime.LayoutOptions.Height(32f)
								}, 10));
									CCNetcodeRuntime.ClanRows.Space(5f);
									GUILayout.Label(LanguageManager.GetText(扸.峯), MenuStyles.Text.GetStyle(扸.巽), CCNetcodeRuntime.ClanRows.Kept(11) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
									{
												CCNetcodeRuntime.LayoutOptions.Width(66f)
									}, 11));
									GUILayout.Label(LanguageManager.GetText(扸.婫), MenuStyles.Text.GetStyle(扸.巽), CCNetcodeRuntime.ClanRows.Kept(12) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
									{
												CCNetcodeRuntime.LayoutOptions.Width(276f)
									}, 12));
									GUILayout.Label(LanguageManager.GetText(扸.巉), MenuStyles.Text.GetStyle(扸.巽), CCNetcodeRuntime.ClanRows.Kept(13) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
									{
												CCNetcodeRuntime.LayoutOptions.Width(85f)
									}, 13));
									GUILayout.Label(LanguageManager.GetText(扸.庢), MenuStyles.Text.GetStyle(扸.巽), CCNetcodeRuntime.ClanRows.Kept(14) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
									{
												CCNetcodeRuntime.LayoutOptions.Width(85f)
									}, 14));
									GUILayout.Label(LanguageManager.GetText(扸.庣), MenuStyles.Text.GetStyle(扸.巽), CCNetcodeRuntime.ClanRows.Kept(15) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
									{
												CCNetcodeRuntime.LayoutOptions.Width(90f)
									}, 15));
									// Blank header cell above the status column.
									GUILayout.Label(GUIContent.none, MenuStyles.Text.GetStyle(扸.巽), CCNetcodeRuntime.ClanRows.Kept(16) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
									{
												CCNetcodeRuntime.LayoutOptions.Width(110f)
									}, 16));
									CCNetcodeRuntime.ClanRows.Space(34f);
								GUILayout.EndHorizontal();
								// Separator between the header and the scroll area.
								GUILayout.Label(GUIContent.none, MenuStyles.Separators.GetStyle(扸.峿), CCNetcodeRuntime.ClanRows.Kept(17) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
								{
											CCNetcodeRuntime.LayoutOptions.Height(1f)
								}, 17));
								CCNetcodeRuntime.ClanRows.Space(4f);
								// Row that insets the scroll view by 2 on the left and 5 on the
								// right.
								GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
								CCNetcodeRuntime.ClanRows.Space(2f);
									GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
				// 263 high; horizontal scrollbar false and vertical true means the vertical bar is
				// always drawn.
				scrollPosition = GUILayout.BeginScrollView(scrollPosition, false, true, CCNetcodeRuntime.ClanRows.Kept(18) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
										{
													CCNetcodeRuntime.LayoutOptions.Height(263f)
										}, 18));
											// Stays null when the chosen source is null, and then
											// no rows are drawn.
											List<Clan> list = null;
												// Row numbering continues across pages at 100 per
												// page: ShownPage() of 3 gives 200 here, and the
												// increment at the top of each row makes the rows
												// 201, 202 and so on. The same offset is applied to
												// search results.
												int num = (CCNetcodeRuntime.ClanList.ShownPage() - 1) * 100;
										// While IsSearchResult is set, only SearchResult is used,
										// even if SelectedClanList has data.
										if (ClanManager.IsSearchResult)
										{
											if (ClanManager.SearchResult != null)
											{
												list = ClanManager.SearchResult.Clans;
											}
										}
										else if (ClanManager.SelectedClanList != null)
										{
											list = ClanManager.SelectedClanList.Clans;
										}
									if (list != null)
									{
										foreach (Clan item in list)
										{
												// Incremented before the row is drawn, so the first
												// row shows offset + 1.
												num++;
												GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
												CCNetcodeRuntime.ClanRows.Space(4f);
												// Only rows whose FounderID equals PlayerData.UserID
												// get a background style; all others use
												// GUIStyle.none.
												GUILayout.BeginHorizontal(GUIContent.none, (item.FounderID == PlayerData.UserID) ? MenuStyles.Backgound.GetStyle(扸.帯) : GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
												CCNetcodeRuntime.ClanRows.Space(5f);
												GUILayout.Label(CCNetcodeRuntime.ClanRows.Int(num), MenuStyles.Text.GetStyle(扸.妏), CCNetcodeRuntime.ClanRows.Kept(19) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
												{
															CCNetcodeRuntime.LayoutOptions.Width(66f)
												}, 19));
												// Fixed 276-wide group for icon, tag, name and view
												// button; the FlexibleSpace at its end keeps them
												// left-aligned.
												GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, CCNetcodeRuntime.ClanRows.Kept(20) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
												{
															CCNetcodeRuntime.LayoutOptions.Width(276f)
												}, 20));
												// A clan with no Arm draws no icon, so its tag
												// starts 32 units further left than in rows that
												// have one.
												if (item.Arm != null)
												{
													GUILayout.Label(item.Arm.Ico, GUIStyle.none, CCNetcodeRuntime.ClanRows.Kept(21) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
													{
																CCNetcodeRuntime.LayoutOptions.Width(32f),
																CCNetcodeRuntime.LayoutOptions.Height(32f)
													}, 21));
												}
												CCNetcodeRuntime.ClanRows.Space(5f);
												// The tag goes through ClanRows.Text with a format
												// constant and sits in a 70-wide slot before the
												// name.
												GUILayout.Label(CCNetcodeRuntime.ClanRows.Text(扸.帰, item.Tag), MenuStyles.Text.GetStyle(扸.帨), CCNetcodeRuntime.ClanRows.Kept(22) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
												{
															CCNetcodeRuntime.LayoutOptions.Width(70f)
												}, 22));
												CCNetcodeRuntime.ClanRows.Space(2f);
												GUILayout.Label(item.Name, MenuStyles.Text.GetStyle(扸.帨), CCNetcodeRuntime.LayoutOptions.None);
												CCNetcodeRuntime.ClanRows.Space(5f);
												// Calls ClanManager.View with this clan's ID, then
												// sets both ClanMenuState fields so the menu opens
												// on the Hall page at its Main sub-page, whatever
												// sub-page was chosen before.
												if (GUILayout.Button(GUIContent.none, MenuStyles.Button.GetStyle(扸.帩), CCNetcodeRuntime.ClanRows.Kept(23) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
												{
															CCNetcodeRuntime.LayoutOptions.Width(32f),
															CCNetcodeRuntime.LayoutOptions.Height(32f)
												}, 23)))
												{
													ClanManager.View(item.ClanID);
													ClanMenuState.ClanHallMenuSelect = ClanMenuState.HallPage.Main;
													ClanMenuState.ClanMenuSelect = ClanMenuState.MenuPage.Hall;
												}
												CCNetcodeRuntime.ClanRows.FlexibleSpace();
												GUILayout.EndHorizontal();
												// Level, experience and member columns; the member
												// cell combines MemberCount and MaxMemberCount
												// through ClanRows.Pair with a format constant.
												GUILayout.Label(CCNetcodeRuntime.ClanRows.Short(item.Level), MenuStyles.Text.GetStyle(扸.妏), CCNetcodeRuntime.ClanRows.Kept(24) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
												{
															CCNetcodeRuntime.LayoutOptions.Width(85f)
												}, 24));
												GUILayout.Label(CCNetcodeRuntime.ClanRows.Int(item.Exp), MenuStyles.Text.GetStyle(扸.妏), CCNetcodeRuntime.ClanRows.Kept(25) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
												{
															CCNetcodeRuntime.LayoutOptions.Width(85f)
												}, 25));
												GUILayout.Label(CCNetcodeRuntime.ClanRows.Pair(扸.币, item.MemberCount, item.MaxMemberCount), MenuStyles.Text.GetStyle(扸.妏), CCNetcodeRuntime.ClanRows.Kept(26) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
												{
															CCNetcodeRuntime.LayoutOptions.Width(90f)
												}, 26));
												// Status cell, first match wins: Access 0 shows 庤; a
												// required AccessLvl above the player's level shows
												// that level; a player without a clan gets invite
												// labels, the request-limit label or Join; a player
												// with a clan sees 庪 while the clan has room and 庤
												// when full. AccessLvl 10 against player level 8
												// shows the level label; at level 10 it falls
												// through.
												if (item.Access == 0)
												{
													GUILayout.Label(LanguageManager.GetText(扸.庤), MenuStyles.Text.GetStyle(扸.帅), CCNetcodeRuntime.ClanRows.Kept(27) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
													{
																CCNetcodeRuntime.LayoutOptions.Width(110f)
													}, 27));
												}
												else if (item.AccessLvl > PlayerData.Level)
												{
													GUILayout.Label(CCNetcodeRuntime.ClanRows.Format(LanguageManager.GetText(扸.庥), item.AccessLvl), MenuStyles.Text.GetStyle(扸.帅), CCNetcodeRuntime.ClanRows.Kept(28) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
													{
																CCNetcodeRuntime.LayoutOptions.Width(110f)
													}, 28));
												}
												else if (PlayerData.Clan == null)
												{
													// For clans with SendInvite no Join button is
													// offered; the label only depends on whether
													// LocalInvites already holds this ClanID.
													if (item.SendInvite)
													{
														if (ClanManager.LocalInvites.Contains(item.ClanID))
														{
															GUILayout.Label(LanguageManager.GetText(扸.度), MenuStyles.Text.GetStyle(扸.妏), CCNetcodeRuntime.ClanRows.Kept(29) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
															{
																		CCNetcodeRuntime.LayoutOptions.Width(110f)
															}, 29));
														}
														else
														{
															GUILayout.Label(LanguageManager.GetText(扸.座), MenuStyles.Text.GetStyle(扸.妏), CCNetcodeRuntime.ClanRows.Kept(30) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
															{
																		CCNetcodeRuntime.LayoutOptions.Width(110f)
															}, 30));
														}
													}
													else if (ClanManager.ClanUsedRequest >= ClanManager.ClanMaxRequest)
													{
														// With ClanUsedRequest 3 and ClanMaxRequest 3 the
														// test 3 >= 3 holds and this label replaces Join; at
														// 2 of 3 the button is shown.
														GUILayout.Label(LanguageManager.GetText(扸.庨), MenuStyles.Text.GetStyle(扸.帅), CCNetcodeRuntime.ClanRows.Kept(31) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
														{
																	CCNetcodeRuntime.LayoutOptions.Width(110f)
														}, 31));
													}
													else if (GUILayout.Button(LanguageManager.GetText(扸.庩), MenuStyles.Button.GetStyle(扸.帄), CCNetcodeRuntime.ClanRows.Kept(32) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
													{
																CCNetcodeRuntime.LayoutOptions.Width(110f),
																CCNetcodeRuntime.LayoutOptions.Height(32f)
													}, 32)))
													{
														// Nothing local changes on click; the footer count
														// only moves when ClanManager's values do.
														ClanManager.Join(item.ClanID);
													}
												}
												else if (item.MemberCount < item.MaxMemberCount)
												{
													// Reached only when the player already belongs to a
													// clan.
													GUILayout.Label(LanguageManager.GetText(扸.庪), MenuStyles.Text.GetStyle(扸.妏), CCNetcodeRuntime.ClanRows.Kept(33) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
													{
																CCNetcodeRuntime.LayoutOptions.Width(110f)
													}, 33));
												}
												else
												{
													GUILayout.Label(LanguageManager.GetText(扸.庤), MenuStyles.Text.GetStyle(扸.帅), CCNetcodeRuntime.ClanRows.Kept(34) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
													{
																CCNetcodeRuntime.LayoutOptions.Width(110f)
													}, 34));
												}
												// 4 units of padding after the status cell and below
												// the row, then a 1-high separator closes each row.
												CCNetcodeRuntime.ClanRows.Space(4f);
												GUILayout.EndHorizontal();
												CCNetcodeRuntime.ClanRows.Space(4f);
												GUILayout.Label(GUIContent.none, MenuStyles.Separators.GetStyle(扸.峿), CCNetcodeRuntime.ClanRows.Kept(35) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
												{
															CCNetcodeRuntime.LayoutOptions.Height(1f)
												}, 35));
												GUILayout.EndVertical();
											}
									}
								// Takes up leftover height so a short list stays at the top of the
								// scroll view.
								CCNetcodeRuntime.ClanRows.FlexibleSpace();
								GUILayout.EndScrollView();
								GUILayout.EndVertical();
								CCNetcodeRuntime.ClanRows.Space(5f);
								GUILayout.EndHorizontal();
								CCNetcodeRuntime.ClanRows.Space(3f);
								// Footer, 50 high; flexible spaces above and below its 37-high row
								// centre it vertically.
								GUILayout.BeginVertical(GUIContent.none, MenuStyles.Backgound.GetStyle(扸.巽), CCNetcodeRuntime.ClanRows.Kept(36) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
								{
											CCNetcodeRuntime.LayoutOptions.Height(50f)
								}, 36));
								CCNetcodeRuntime.ClanRows.FlexibleSpace();
								GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, CCNetcodeRuntime.ClanRows.Kept(37) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
								{
											CCNetcodeRuntime.LayoutOptions.Height(37f)
								}, 37));
									CCNetcodeRuntime.ClanRows.Space(15f);
									// Used and maximum join requests, combined by ClanRows.Pair
									// with localized text 庫.
									GUILayout.Label(CCNetcodeRuntime.ClanRows.Pair(LanguageManager.GetText(扸.庫), ClanManager.ClanUsedRequest, ClanManager.ClanMaxRequest), MenuStyles.Text.GetStyle(扸.妯), CCNetcodeRuntime.ClanRows.Kept(38) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
									{
												CCNetcodeRuntime.LayoutOptions.Height(37f)
									}, 38));
									CCNetcodeRuntime.ClanRows.FlexibleSpace();
									GUILayout.Label(LanguageManager.GetText(扸.庬), MenuStyles.Text.GetStyle(扸.妯), CCNetcodeRuntime.ClanRows.Kept(39) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
									{
												CCNetcodeRuntime.LayoutOptions.Height(37f)
									}, 39));
									CCNetcodeRuntime.ClanRows.Space(3f);
									// Currency icon followed by ClanManager.RequestPrice.
									GUILayout.Label(GUIContent.none, MenuStyles.Ico.GetStyle(扸.妰), CCNetcodeRuntime.ClanRows.Kept(40) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
									{
												CCNetcodeRuntime.LayoutOptions.Width(36f),
												CCNetcodeRuntime.LayoutOptions.Height(37f)
									}, 40));
									CCNetcodeRuntime.ClanRows.Space(3f);
									GUILayout.Label(CCNetcodeRuntime.ClanRows.Int(ClanManager.RequestPrice), MenuStyles.Label.GetStyle(扸.妰), CCNetcodeRuntime.LayoutOptions.None);
									CCNetcodeRuntime.ClanRows.Space(10f);
									// While a purchase is pending, a Label in a button-like style
									// with the same text replaces the button, so it ignores clicks
									// until BuyRequestInProgress clears.
									if (ClanManager.BuyRequestInProgress)
									{
										GUILayout.Label(LanguageManager.GetText(扸.委), MenuStyles.Button.GetStyle(扸.庭), CCNetcodeRuntime.ClanRows.Kept(41) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
										{
													CCNetcodeRuntime.LayoutOptions.Width(106f),
													CCNetcodeRuntime.LayoutOptions.Height(37f)
										}, 41));
									}
									else if (GUILayout.Button(LanguageManager.GetText(扸.委), MenuStyles.Button.GetStyle(扸.堙), CCNetcodeRuntime.ClanRows.Kept(42) ?? CCNetcodeRuntime.ClanRows.Keep(new GUILayoutOption[]
									{
												CCNetcodeRuntime.LayoutOptions.Width(106f),
												CCNetcodeRuntime.LayoutOptions.Height(37f)
									}, 42)))
									{
										ClanManager.BuyRequests();
									}
									CCNetcodeRuntime.ClanRows.Space(10f);
								GUILayout.EndHorizontal();
								CCNetcodeRuntime.ClanRows.FlexibleSpace();
								GUILayout.EndVertical();
								// Bottom margin inside the panel.
								CCNetcodeRuntime.ClanRows.Space(15f);
							GUILayout.EndVertical();
							// Right-hand flexible space matching the one on the left.
							CCNetcodeRuntime.ClanRows.FlexibleSpace();
						GUILayout.EndHorizontal();
	}
	
	/// <summary>
	/// Lays out the same panel as OnGUI, with the same sizes, styles and click handling, but calls
	/// GUILayout.Space and FlexibleSpace directly, formats numbers with ToString, string.Format and
	/// LanguageManager.GetTextFormat, and allocates a new option array at every site on every run.
	/// It reads and writes the same scrollPosition and searchText as OnGUI.
	/// </summary>
	public static void DrawClanList()
	{
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical(GUIContent.none, MenuStyles.Backgound.GetStyle(扸.嶣), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Width(755f),
			CCNetcodeRuntime.LayoutOptions.Height(454f)
		});
						GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
						GUILayout.BeginHorizontal(GUIContent.none, MenuStyles.Backgound.GetStyle(扸.塋), CCNetcodeRuntime.LayoutOptions.None);
						GUILayout.Label(LanguageManager.GetText(扸.废), MenuStyles.Text.GetStyle(扸.塋), CCNetcodeRuntime.LayoutOptions.None);
						// Must stay directly after the title label because it draws at
						// GetLastRect.
						GUIEffects.TextShadow(GUILayoutUtility.GetLastRect(), LanguageManager.GetText(扸.废), MenuStyles.Text.GetStyle(扸.塋), MenuStyles.Text.GetStyle(扸.塌));
						GUILayout.EndHorizontal();
							GUILayout.FlexibleSpace();
						GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
							GUILayout.FlexibleSpace();
							GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[]
							{
								CCNetcodeRuntime.LayoutOptions.Height(37f)
							});
							GUILayout.Space(15f);
							GUILayout.Label(LanguageManager.GetText(扸.庠), MenuStyles.Text.GetStyle(扸.妯), new GUILayoutOption[]
							{
								CCNetcodeRuntime.LayoutOptions.Height(37f)
							});
								// Page buttons from 1 to the smaller of 10 and MaxPage, labelled
								// with i.ToString(), so page 7 reads 7.
								for (int i = 1; i <= 10 && i <= ClanManager.MaxPage; i++)
								{
									if (GUILayout.Button(i.ToString(), MenuStyles.Button.GetStyle(扸.堗), new GUILayoutOption[]
									{
										CCNetcodeRuntime.LayoutOptions.Height(27f),
										CCNetcodeRuntime.LayoutOptions.Width(27f)
									}))
									{
										ClanManager.SelectedPage = i;
									}
								}
								GUILayout.Space(5f);
								GUILayout.Space(5f);
								// Refresh button; the two 5-unit spaces before it separate it from
								// the page buttons.
								if (GUILayout.Button(GUIContent.none, MenuStyles.Button.GetStyle(扸.帀), new GUILayoutOption[]
								{
									CCNetcodeRuntime.LayoutOptions.Width(32f),
									CCNetcodeRuntime.LayoutOptions.Height(32f)
								}))
								{
									ClanManager.CCRefreshClanList();
								}
							GUILayout.EndHorizontal();
							GUILayout.EndVertical();
						GUILayout.EndHorizontal();
						GUILayout.Label(GUIContent.none, MenuStyles.Separators.GetStyle(扸.峿), new GUILayoutOption[]
						{
							CCNetcodeRuntime.LayoutOptions.Height(1f)
						});
						GUILayout.BeginHorizontal(GUIContent.none, MenuStyles.Backgound.GetStyle(扸.巽), new GUILayoutOption[]
						{
							CCNetcodeRuntime.LayoutOptions.Height(34f)
						});
								GUILayout.FlexibleSpace();
								GUILayout.Label(LanguageManager.GetText(扸.庡), MenuStyles.Text.GetStyle(扸.幯), CCNetcodeRuntime.LayoutOptions.None);
								GUILayout.Space(2f);
								// Here too, the returned text is kept only while no search is
								// running; 20 is the field's maximum length.
								string str = GUILayout.TextField(searchText, 20, MenuStyles.Main.GetStyle(扸.幰), new GUILayoutOption[]
								{
									CCNetcodeRuntime.LayoutOptions.Width(125f),
									CCNetcodeRuntime.LayoutOptions.Height(29f)
								});
								if (!ClanManager.IsSearchInProgess)
								{
									searchText = str;
								}
								GUILayout.Space(2f);
								if (ClanManager.IsSearchResult)
								{
									// Shown only while results are displayed; clearing returns the
									// list to SelectedClanList.
									if (GUILayout.Button(GUIContent.none, MenuStyles.Button.GetStyle(扸.広), new GUILayoutOption[]
									{
										CCNetcodeRuntime.LayoutOptions.Width(32f),
										CCNetcodeRuntime.LayoutOptions.Height(32f)
									}))
									{
										ClanManager.IsSearchResult = false;
									}
									GUILayout.Space(3f);
								}
								if (GUILayout.Button(GUIContent.none, MenuStyles.Button.GetStyle(扸.幱), new GUILayoutOption[]
								{
									CCNetcodeRuntime.LayoutOptions.Width(32f),
									CCNetcodeRuntime.LayoutOptions.Height(32f)
								}))
								{
									// Switches the list to SearchResult in this same call, before
									// ClanManager has necessarily filled it.
									ClanManager.Search(searchText);
									ClanManager.IsSearchResult = true;
								}
								GUILayout.Space(3f);
							GUILayout.EndHorizontal();
							// Header widths here must match the row cells below, as in OnGUI.
							GUILayout.BeginHorizontal(GUIContent.none, MenuStyles.Backgound.GetStyle(扸.巽), new GUILayoutOption[]
							{
								CCNetcodeRuntime.LayoutOptions.Height(32f)
							});
									GUILayout.Space(5f);
									GUILayout.Label(LanguageManager.GetText(扸.峯), MenuStyles.Text.GetStyle(扸.巽), new GUILayoutOption[]
									{
										CCNetcodeRuntime.LayoutOptions.Width(66f)
									});
									GUILayout.Label(LanguageManager.GetText(扸.婫), MenuStyles.Text.GetStyle(扸.巽), new GUILayoutOption[]
									{
										CCNetcodeRuntime.LayoutOptions.Width(276f)
									});
									GUILayout.Label(LanguageManager.GetText(扸.巉), MenuStyles.Text.GetStyle(扸.巽), new GUILayoutOption[]
									{
										CCNetcodeRuntime.LayoutOptions.Width(85f)
									});
									GUILayout.Label(LanguageManager.GetText(扸.庢), MenuStyles.Text.GetStyle(扸.巽), new GUILayoutOption[]
									{
										CCNetcodeRuntime.LayoutOptions.Width(85f)
									});
									GUILayout.Label(LanguageManager.GetText(扸.庣), MenuStyles.Text.GetStyle(扸.巽), new GUILayoutOption[]
									{
										CCNetcodeRuntime.LayoutOptions.Width(90f)
									});
									GUILayout.Label(GUIContent.none, MenuStyles.Text.GetStyle(扸.巽), new GUILayoutOption[]
									{
										CCNetcodeRuntime.LayoutOptions.Width(110f)
									});
									GUILayout.Space(34f);
							GUILayout.EndHorizontal();
							GUILayout.Label(GUIContent.none, MenuStyles.Separators.GetStyle(扸.峿), new GUILayoutOption[]
							{
								CCNetcodeRuntime.LayoutOptions.Height(1f)
							});
							GUILayout.Space(4f);
							GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
							GUILayout.Space(2f);
								GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
				// Always-visible vertical scrollbar, 263 high; the returned offset is stored for
				// the next redraw.
				scrollPosition = GUILayout.BeginScrollView(scrollPosition, false, true, new GUILayoutOption[]
				{
					CCNetcodeRuntime.LayoutOptions.Height(263f)
				});
											List<Clan> list = null;
												// ShownPage() of 1 gives 0, so rows read 1, 2, 3;
												// page 2 starts at 101.
												int num = (CCNetcodeRuntime.ClanList.ShownPage() - 1) * 100;
										if (ClanManager.IsSearchResult)
										{
											if (ClanManager.SearchResult != null)
											{
												list = ClanManager.SearchResult.Clans;
											}
										}
										else if (ClanManager.SelectedClanList != null)
										{
											list = ClanManager.SelectedClanList.Clans;
										}
									if (list != null)
									{
										foreach (Clan current in list)
										{
												num++;
												GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
												GUILayout.Space(4f);
												// Founder highlight: background only when this
												// clan's FounderID is the local UserID.
												GUILayout.BeginHorizontal(GUIContent.none, (current.FounderID == PlayerData.UserID) ? MenuStyles.Backgound.GetStyle(扸.帯) : GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
												GUILayout.Space(5f);
												GUILayout.Label(num.ToString(), MenuStyles.Text.GetStyle(扸.妏), new GUILayoutOption[]
												{
													CCNetcodeRuntime.LayoutOptions.Width(66f)
												});
												GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[]
												{
													CCNetcodeRuntime.LayoutOptions.Width(276f)
												});
												// No icon, and no reserved space, when Arm is null.
												if (current.Arm != null)
												{
													GUILayout.Label(current.Arm.Ico, GUIStyle.none, new GUILayoutOption[]
													{
														CCNetcodeRuntime.LayoutOptions.Width(32f),
														CCNetcodeRuntime.LayoutOptions.Height(32f)
													});
												}
												GUILayout.Space(5f);
												// Tag formatted through RecoveryBootstrap.TagOnly
												// with the same format constant.
												GUILayout.Label(RecoveryBootstrap.TagOnly(扸.帰, current.Tag), MenuStyles.Text.GetStyle(扸.帨), new GUILayoutOption[]
												{
													CCNetcodeRuntime.LayoutOptions.Width(70f)
												});
												GUILayout.Space(2f);
												GUILayout.Label(current.Name, MenuStyles.Text.GetStyle(扸.帨), CCNetcodeRuntime.LayoutOptions.None);
												GUILayout.Space(5f);
												if (GUILayout.Button(GUIContent.none, MenuStyles.Button.GetStyle(扸.帩), new GUILayoutOption[]
												{
													CCNetcodeRuntime.LayoutOptions.Width(32f),
													CCNetcodeRuntime.LayoutOptions.Height(32f)
												}))
												{
													// Opens this clan in the hall view: View first, then
													// the Main sub-page and the Hall menu page.
													ClanManager.View(current.ClanID);
													ClanMenuState.ClanHallMenuSelect = ClanMenuState.HallPage.Main;
													ClanMenuState.ClanMenuSelect = ClanMenuState.MenuPage.Hall;
												}
												GUILayout.FlexibleSpace();
												GUILayout.EndHorizontal();
												GUILayout.Label(current.Level.ToString(), MenuStyles.Text.GetStyle(扸.妏), new GUILayoutOption[]
												{
													CCNetcodeRuntime.LayoutOptions.Width(85f)
												});
												GUILayout.Label(current.Exp.ToString(), MenuStyles.Text.GetStyle(扸.妏), new GUILayoutOption[]
												{
													CCNetcodeRuntime.LayoutOptions.Width(85f)
												});
												// string.Format gets MemberCount as argument 0 and
												// MaxMemberCount as argument 1; with 12 and 30 those
												// two values fill the format in that order.
												GUILayout.Label(string.Format(扸.币, current.MemberCount, current.MaxMemberCount), MenuStyles.Text.GetStyle(扸.妏), new GUILayoutOption[]
												{
													CCNetcodeRuntime.LayoutOptions.Width(90f)
												});
												// Same first-match order as in OnGUI; Access 0 wins
												// over every later test.
												if (current.Access == 0)
												{
													GUILayout.Label(LanguageManager.GetText(扸.庤), MenuStyles.Text.GetStyle(扸.帅), new GUILayoutOption[]
													{
														CCNetcodeRuntime.LayoutOptions.Width(110f)
													});
												}
												else if (current.AccessLvl > PlayerData.Level)
												{
													// GetTextFormat receives AccessLvl as its only
													// argument.
													GUILayout.Label(LanguageManager.GetTextFormat(扸.庥, new object[]
													{
														current.AccessLvl
													}), MenuStyles.Text.GetStyle(扸.帅), new GUILayoutOption[]
													{
														CCNetcodeRuntime.LayoutOptions.Width(110f)
													});
												}
												else if (PlayerData.Clan == null)
												{
													// With SendInvite set, the label depends only on
													// LocalInvites containing this ClanID.
													if (current.SendInvite)
													{
														if (ClanManager.LocalInvites.Contains(current.ClanID))
														{
															GUILayout.Label(LanguageManager.GetText(扸.度), MenuStyles.Text.GetStyle(扸.妏), new GUILayoutOption[]
															{
																CCNetcodeRuntime.LayoutOptions.Width(110f)
															});
														}
														else
														{
															GUILayout.Label(LanguageManager.GetText(扸.座), MenuStyles.Text.GetStyle(扸.妏), new GUILayoutOption[]
															{
																CCNetcodeRuntime.LayoutOptions.Width(110f)
															});
														}
													}
													else if (ClanManager.ClanUsedRequest >= ClanManager.ClanMaxRequest)
													{
														// Shown once used requests reach the maximum: 5 of 5
														// shows this label, 4 of 5 still shows Join.
														GUILayout.Label(LanguageManager.GetText(扸.庨), MenuStyles.Text.GetStyle(扸.帅), new GUILayoutOption[]
														{
															CCNetcodeRuntime.LayoutOptions.Width(110f)
														});
													}
													else if (GUILayout.Button(LanguageManager.GetText(扸.庩), MenuStyles.Button.GetStyle(扸.帄), new GUILayoutOption[]
													{
														CCNetcodeRuntime.LayoutOptions.Width(110f),
														CCNetcodeRuntime.LayoutOptions.Height(32f)
													}))
													{
														// Join fires only on the click that GUILayout.Button
														// reports for this row.
														ClanManager.Join(current.ClanID);
													}
												}
												else if (current.MemberCount < current.MaxMemberCount)
												{
													// Player is in a clan: this label while MemberCount
													// < MaxMemberCount, e.g. 29 of 30, and 庤 at 30 of
													// 30.
													GUILayout.Label(LanguageManager.GetText(扸.庪), MenuStyles.Text.GetStyle(扸.妏), new GUILayoutOption[]
													{
														CCNetcodeRuntime.LayoutOptions.Width(110f)
													});
												}
												else
												{
													GUILayout.Label(LanguageManager.GetText(扸.庤), MenuStyles.Text.GetStyle(扸.帅), new GUILayoutOption[]
													{
														CCNetcodeRuntime.LayoutOptions.Width(110f)
													});
												}
												GUILayout.Space(4f);
												GUILayout.EndHorizontal();
												GUILayout.Space(4f);
												GUILayout.Label(GUIContent.none, MenuStyles.Separators.GetStyle(扸.峿), new GUILayoutOption[]
												{
													CCNetcodeRuntime.LayoutOptions.Height(1f)
												});
												GUILayout.EndVertical();
											}
									}
								// Keeps short lists at the top of the scroll view.
								GUILayout.FlexibleSpace();
								GUILayout.EndScrollView();
								GUILayout.EndVertical();
								GUILayout.Space(5f);
								GUILayout.EndHorizontal();
								GUILayout.Space(3f);
								GUILayout.BeginVertical(GUIContent.none, MenuStyles.Backgound.GetStyle(扸.巽), new GUILayoutOption[]
								{
									CCNetcodeRuntime.LayoutOptions.Height(50f)
								});
								GUILayout.FlexibleSpace();
								GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[]
								{
									CCNetcodeRuntime.LayoutOptions.Height(37f)
								});
									GUILayout.Space(15f);
									// GetTextFormat gets used requests as argument 0 and the
									// maximum as argument 1.
									GUILayout.Label(LanguageManager.GetTextFormat(扸.庫, new object[]
									{
										ClanManager.ClanUsedRequest,
										ClanManager.ClanMaxRequest
									}), MenuStyles.Text.GetStyle(扸.妯), new GUILayoutOption[]
									{
										CCNetcodeRuntime.LayoutOptions.Height(37f)
									});
									GUILayout.FlexibleSpace();
									GUILayout.Label(LanguageManager.GetText(扸.庬), MenuStyles.Text.GetStyle(扸.妯), new GUILayoutOption[]
									{
										CCNetcodeRuntime.LayoutOptions.Height(37f)
									});
									GUILayout.Space(3f);
									GUILayout.Label(GUIContent.none, MenuStyles.Ico.GetStyle(扸.妰), new GUILayoutOption[]
									{
										CCNetcodeRuntime.LayoutOptions.Width(36f),
										CCNetcodeRuntime.LayoutOptions.Height(37f)
									});
									GUILayout.Space(3f);
									GUILayout.Label(ClanManager.RequestPrice.ToString(), MenuStyles.Label.GetStyle(扸.妰), CCNetcodeRuntime.LayoutOptions.None);
									GUILayout.Space(10f);
									// While a purchase is pending, a non-clickable label with the
									// button's text stands in for the buy button.
									if (ClanManager.BuyRequestInProgress)
									{
										GUILayout.Label(LanguageManager.GetText(扸.委), MenuStyles.Button.GetStyle(扸.庭), new GUILayoutOption[]
										{
											CCNetcodeRuntime.LayoutOptions.Width(106f),
											CCNetcodeRuntime.LayoutOptions.Height(37f)
										});
									}
									else if (GUILayout.Button(LanguageManager.GetText(扸.委), MenuStyles.Button.GetStyle(扸.堙), new GUILayoutOption[]
									{
										CCNetcodeRuntime.LayoutOptions.Width(106f),
										CCNetcodeRuntime.LayoutOptions.Height(37f)
									}))
									{
										// Called only on a click while no purchase is in progress.
										ClanManager.BuyRequests();
									}
									GUILayout.Space(10f);
								GUILayout.EndHorizontal();
								GUILayout.FlexibleSpace();
								GUILayout.EndVertical();
								GUILayout.Space(15f);
							GUILayout.EndVertical();
							GUILayout.FlexibleSpace();
						GUILayout.EndHorizontal();
	}
}
