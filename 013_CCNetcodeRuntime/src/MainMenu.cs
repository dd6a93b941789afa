/*
 * Draws and drives the main menu on Unity's immediate-mode GUI. OnEnable runs one round of lite
 * refreshes and analytics calls, connects to the master and game-logic servers only when the
 * player has a usable name, and schedules one more call five seconds later. Update polls the
 * fullscreen and screenshot hotkeys, while OnGUI rebuilds the whole screen on every GUI event: a
 * top bar, a tab row whose selection in MenuSelectManager picks the sub-screen, and a bottom bar
 * with level and money. Each NeedLiteRefresh flag is read and then set back to true, so code that
 * clears a flag skips only the next check. OnGUI wraps all its drawing in a begin/end scope
 * reached by reflection through Safety, and every exit path closes it.
 */
using UnityEngine;
using Styles = ep;
using PlayerUI = eq;
using GameConnect = ie;
using ClansManager = cf;
using DebugUI = cy;
using GUIConnect = kx;
using MasterNetworkEvent = io;
using eExcludeTeams = ii.a;

public class MainMenu : MonoBehaviour
{
	private void Start()
	{
	}

	/// <summary>
	/// Unity calls OnEnable on every enable, not just the first, so the refreshes, analytics calls
	/// and connection attempts below repeat each time the menu comes back.
	/// </summary>
	private void OnEnable()
	{
		CCMenuSyncRuntime.MenuSync.Ensure();
		Debug.LogError(MenuStrings.MenuEnabledMessage);
		// Check-then-reset: a refresh runs only if the flag is set, and the flag is then forced
		// back to true, so a false value set elsewhere suppresses exactly this one pass.
		if (GameConnect.NeedLiteRefresh)
		{
			bool liteRefresh = true;
			CCNetcodeRuntime.Inventory.MenuAsks();
			GameConnect.RefreshLite(liteRefresh);
		}
		GameConnect.NeedLiteRefresh = true;
		if (ClansManager.NeedLiteRefresh)
		{
			ClansManager.RefreshLite();
		}
		ClansManager.NeedLiteRefresh = true;
		WebCall.Init();
		// The user ID is passed in an object array as the single extra analytics argument.
		WebCall.Analitic(MenuStrings.AnalyticsCategory, MenuStrings.AnalyticsAction, new object[]
		{
			GameConnect.UserID
		});
		WebCall.GameAnalitic(MenuStrings.MenuOpenedEvent, 1);
		WebCall.CheckOffer();
		// All three tests must pass; the Trim test catches names made only of spaces, such as "
		// ", which the plain empty-string test lets through. The inverted test near the end of
		// OnGUI shows the name popup, so connecting and the popup never happen in the same state.
		if (GameConnect.Name != string.Empty && GameConnect.Name != MenuStrings.PlaceholderName && GameConnect.Name.Trim() != string.Empty)
		{
			MasterNetworkEvent.ConnectToMaster(this);
			GameLogicNetworkEvent.ConnectToGameLogic(this);
		}
		if (RatingsManager.NeedLiteRefresh)
		{
			RatingsManager.Refresh();
		}
		RatingsManager.NeedLiteRefresh = true;
		ToolManager.ReDownload();
		// Invoke looks the method up by name on this component and calls it once after five
		// seconds; it does not repeat.
		base.Invoke(MenuStrings.RefreshMethodName, 5f);
	}

	/// <summary>
	/// Repeats the GameConnect and ClansManager part of OnEnable with the same check-then-reset
	/// flags, but skips ratings, analytics and server connections, and logs when done.
	/// </summary>
	private void RefreshClanState()
	{
		if (GameConnect.NeedLiteRefresh)
		{
			bool liteRefresh = true;
			CCNetcodeRuntime.Inventory.MenuAsks();
			GameConnect.RefreshLite(liteRefresh);
		}
		GameConnect.NeedLiteRefresh = true;
		if (ClansManager.NeedLiteRefresh)
		{
			ClansManager.RefreshLite();
		}
		ClansManager.NeedLiteRefresh = true;
		Debug.Log(MenuStrings.RefreshLogMessage);
	}

	private void Update()
	{
		CCNetcodeRuntime.Model4Env.Ensure();
		if (Input.GetKeyDown(KeyCode.F))
		{
			// GetKeyDown is true only on the frame F goes down, so holding Alt+F toggles
			// fullscreen once rather than every frame.
			if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
			{
				SoundManager.FullScreen = !SoundManager.FullScreen;
			}
		}
		// The raw key press goes through KickUi.ScreenshotKey, and the screenshot is made only
		// when that call returns true.
		if (CCNetcodeRuntime.KickUi.ScreenshotKey(Input.GetKeyDown(Settings.ScreenshotKey)))
		{
			ScreenshotManager.CreateAndUpload();
		}
	}

	/// <summary>
	/// Unity can call OnGUI several times per frame, once per event such as Layout and Repaint, so
	/// every Begin/End group below must pair up the same way on each pass or GUILayout reports
	/// mismatched groups.
	/// </summary>
	private void OnGUI()
	{
		// The current OptionPopup.Show value is passed into the begin call, and its result is kept
		// so the same object can be handed to the matching end call.
		object background = Safety("BeginLegacyBackgroundInputScope", OptionPopup.Show);
		DebugUI.ShowDebug(Event.current);
		NetworkManager.Instance.LateUpdate();
		// When Report is set the menu draws nothing more, but the scope opened above is still
		// closed before returning.
		if (MasterServerMonitor.Instance.Report)
		{
			Safety("EndLegacyBackgroundInputScope", background);
			return;
		}
		GUI.skin = Styles.Main;
		CCNetcodeRuntime.Outdated.MenuBarInput();
		// Top bar spans the full screen width at 73 pixels high; it holds the logo, quick play,
		// the theme hook and the three icon buttons.
		GUILayout.BeginHorizontal(GUIContent.none, Styles.Backgound.GetStyle(MenuStrings.TopBarStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Width((float)Screen.width),
			CCNetcodeRuntime.LayoutOptions.Height(73f)
		});
		GUILayout.Label(GUIContent.none, Styles.Ico.GetStyle(MenuStrings.LogoStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Width(159f),
			CCNetcodeRuntime.LayoutOptions.Height(65f)
		});
		GUILayout.FlexibleSpace();
		if (GUILayout.Button(LanguageManager.GetText(MenuStrings.QuickPlayText), Styles.Button.GetStyle(MenuStrings.QuickPlayStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.MinWidth(258f),
			CCNetcodeRuntime.LayoutOptions.Height(64f)
		}))
		{
			GUIConnect.ConnectQuick(this, string.Empty, eExcludeTeams.NONE);
		}
		CCNetcodeRuntime.ThemeUi.TopBar();
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Width(172f)
		});
		GUILayout.FlexibleSpace();
		// The style follows the mute state: unmuted shows the sound-on icon, muted shows
		// sound-off.
		if (GUILayout.Button(GUIContent.none, Styles.Button.GetStyle((!SoundManager.SoundIsMute) ? MenuStrings.SoundOnStyle : MenuStrings.SoundOffStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Width(32f),
			CCNetcodeRuntime.LayoutOptions.Height(32f)
		}))
		{
			SoundManager.SoundIsMute = !SoundManager.SoundIsMute;
		}
		GUILayout.Space(3f);
		if (GUILayout.Button(GUIContent.none, Styles.Button.GetStyle(MenuStrings.OptionsStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Width(32f),
			CCNetcodeRuntime.LayoutOptions.Height(32f)
		}))
		{
			OptionPopup.Show = !OptionPopup.Show;
		}
		GUILayout.Space(3f);
		if (GUILayout.Button(GUIContent.none, Styles.Button.GetStyle(MenuStrings.FullScreenStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Width(42f),
			CCNetcodeRuntime.LayoutOptions.Height(42f)
		}))
		{
			SoundManager.FullScreen = !SoundManager.FullScreen;
		}
		GUILayout.EndHorizontal();
		GUILayout.EndHorizontal();
		GUILayout.BeginHorizontal(GUIContent.none, Styles.Backgound.GetStyle(MenuStrings.TabStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Width((float)Screen.width),
			CCNetcodeRuntime.LayoutOptions.Height(40f)
		});
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal(GUIContent.none, Styles.Backgound.GetStyle(MenuStrings.TabBarStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Height(34f)
		});
		// Each tab button uses ActiveTabStyle only when it is the current selection; clicking just
		// sets MenuSelectManager.MainMenuSelect, and the content switch further down reads it in
		// the same pass.
		if (GUILayout.Button(LanguageManager.GetText(MenuStrings.HomeText), Styles.Button.GetStyle((MenuSelectManager.MainMenuSelect != MenuSelectManager.State.Home) ? MenuStrings.TabStyle : MenuStrings.ActiveTabStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Height(30f)
		}))
		{
			MenuSelectManager.MainMenuSelect = MenuSelectManager.State.Home;
		}
		GUILayout.Label(GUIContent.none, Styles.Separators.GetStyle(MenuStrings.TabStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Width(1f),
			CCNetcodeRuntime.LayoutOptions.Height(30f)
		});
		if (GUILayout.Button(LanguageManager.GetText(MenuStrings.HeadquartersText), Styles.Button.GetStyle((MenuSelectManager.MainMenuSelect != MenuSelectManager.State.Headquarters) ? MenuStrings.TabStyle : MenuStrings.ActiveTabStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Height(30f)
		}))
		{
			MenuSelectManager.MainMenuSelect = MenuSelectManager.State.Headquarters;
		}
		GUILayout.Label(GUIContent.none, Styles.Separators.GetStyle(MenuStrings.TabStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Width(1f),
			CCNetcodeRuntime.LayoutOptions.Height(30f)
		});
		if (GUILayout.Button(LanguageManager.GetText(MenuStrings.ShopText), Styles.Button.GetStyle((MenuSelectManager.MainMenuSelect != MenuSelectManager.State.Shop) ? MenuStrings.TabStyle : MenuStrings.ActiveTabStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Height(30f)
		}))
		{
			MenuSelectManager.MainMenuSelect = MenuSelectManager.State.Shop;
		}
		GUILayout.Label(GUIContent.none, Styles.Separators.GetStyle(MenuStrings.TabStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Width(1f),
			CCNetcodeRuntime.LayoutOptions.Height(30f)
		});
		if (GUILayout.Button(LanguageManager.GetText(MenuStrings.StatisticText), Styles.Button.GetStyle((MenuSelectManager.MainMenuSelect != MenuSelectManager.State.Statistic) ? MenuStrings.TabStyle : MenuStrings.ActiveTabStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Height(30f)
		}))
		{
			MenuSelectManager.MainMenuSelect = MenuSelectManager.State.Statistic;
		}
		GUILayout.Label(GUIContent.none, Styles.Separators.GetStyle(MenuStrings.TabStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Width(1f),
			CCNetcodeRuntime.LayoutOptions.Height(30f)
		});
		SolviRa.Menu.DrawTab();
		GUIContent guiContent = new GUIContent(LanguageManager.GetText(MenuStrings.ComradsText));
		// && binds tighter than ||, so a null FriendList still lets new private messages raise the
		// badge; the icon is added only while the Comrads tab is not selected.
		if (MasterNetworkEvent.Instance.FriendList != null && MasterNetworkEvent.Instance.FriendList.Request.Count > 0 || MasterNetworkEvent.NewPrivateMessages)
		{
			if (MenuSelectManager.MainMenuSelect != MenuSelectManager.State.Comrads)
			{
				// Resources.Load runs on every GUI event while the badge applies, not once.
				guiContent.image = (Resources.Load(MenuStrings.NotificationIcon) as Texture);
			}
		}
		GUIContent guiContent2 = new GUIContent(LanguageManager.GetText(MenuStrings.ClanText));
		if (ClanRequestManager.NewRequests && MenuSelectManager.MainMenuSelect != MenuSelectManager.State.Clan)
		{
			guiContent2.image = (Resources.Load(MenuStrings.NotificationIcon) as Texture);
		}
		GUILayout.Label(GUIContent.none, Styles.Separators.GetStyle(MenuStrings.TabStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Width(1f),
			CCNetcodeRuntime.LayoutOptions.Height(30f)
		});
		// The Clan button is drawn before Comrads, though their contents are built in the opposite
		// order.
		if (GUILayout.Button(guiContent2, Styles.Button.GetStyle((MenuSelectManager.MainMenuSelect != MenuSelectManager.State.Clan) ? MenuStrings.TabStyle : MenuStrings.ActiveTabStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Height(30f)
		}))
		{
			MenuSelectManager.MainMenuSelect = MenuSelectManager.State.Clan;
		}
		if (GUILayout.Button(guiContent, Styles.Button.GetStyle((MenuSelectManager.MainMenuSelect != MenuSelectManager.State.Comrads) ? MenuStrings.TabStyle : MenuStrings.ActiveTabStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Height(30f)
		}))
		{
			MenuSelectManager.MainMenuSelect = MenuSelectManager.State.Comrads;
		}
		GUILayout.Label(GUIContent.none, Styles.Separators.GetStyle(MenuStrings.TabStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Width(1f),
			CCNetcodeRuntime.LayoutOptions.Height(30f)
		});
		if (GUILayout.Button(LanguageManager.GetText(MenuStrings.FightText), Styles.Button.GetStyle((MenuSelectManager.MainMenuSelect != MenuSelectManager.State.Fight) ? MenuStrings.TabStyle : MenuStrings.ActiveTabStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Height(30f)
		}))
		{
			MenuSelectManager.MainMenuSelect = MenuSelectManager.State.Fight;
			// Choosing Fight also calls GUIConnect.Refresh, once, on the click event.
			GUIConnect.Refresh(MainNetworkController.Instance, false);
		}
		ArenaScreen.MenuButton();
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		// Exactly one sub-screen is drawn, chosen by the selected state; a state matching no
		// branch draws no content here.
		if (MenuSelectManager.MainMenuSelect == MenuSelectManager.State.Headquarters)
		{
			GUIInventory.OnGUI();
		}
		else if (MenuSelectManager.MainMenuSelect == MenuSelectManager.State.Shop)
		{
			GUIShop.OnGUI();
		}
		else if (MenuSelectManager.MainMenuSelect == MenuSelectManager.State.Fight)
		{
			GUIRoomList.OnGUI();
		}
		else if (MenuSelectManager.MainMenuSelect == MenuSelectManager.State.Statistic)
		{
			GUIStatistic.OnGUI();
		}
		else if (MenuSelectManager.MainMenuSelect == MenuSelectManager.State.Home)
		{
			GUIAction.OnGUI();
		}
		else if (MenuSelectManager.MainMenuSelect == MenuSelectManager.State.Comrads)
		{
			GUIComrads.OnGUI();
		}
		else if (MenuSelectManager.MainMenuSelect == MenuSelectManager.State.Clan)
		{
			GUIClan.OnGUI();
		}
		// These two run whatever tab is selected, after the tab content, so they draw on top of
		// it.
		ArenaScreen.Draw();
		SolviRa.Menu.DrawPanel();
		GUILayout.Space(13f);
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Width(760f)
		});
		GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, CCNetcodeRuntime.LayoutOptions.None);
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal(GUIContent.none, Styles.Backgound.GetStyle(MenuStrings.LevelPanelStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Width(327f),
			CCNetcodeRuntime.LayoutOptions.Height(54f)
		});
		// When LevelPlaque returns true the theme has drawn the plaque and the default badges are
		// skipped; the panel group around it still opens and closes either way.
		if (!CCNetcodeRuntime.ThemeUi.LevelPlaque())
		{
			GUILayout.Label(MenuStrings.LevelBadgeText, Styles.Label.GetStyle(MenuStrings.CurrentLevelStyle), new GUILayoutOption[]
			{
				CCNetcodeRuntime.LayoutOptions.Width(38f),
				CCNetcodeRuntime.LayoutOptions.Height(38f)
			});
			Rect lastRect = GUILayoutUtility.GetLastRect();
			string text = GameConnect.Level.ToString();
			PlayerUI.TextShadow(lastRect, text, Styles.Text.GetStyle(MenuStrings.CurrentLevelStyle), Styles.Text.GetStyle(MenuStrings.CurrentLevelShadowStyle));
			GUILayout.Space(5f);
			GUIProgressBar.ProgressBar(212f, (float)GameConnect.MaxExp, (float)GameConnect.Exp);
			GUILayout.Space(5f);
			GUILayout.Label(MenuStrings.LevelBadgeText, Styles.Label.GetStyle(MenuStrings.NextLevelStyle), new GUILayoutOption[]
			{
				CCNetcodeRuntime.LayoutOptions.Width(38f),
				CCNetcodeRuntime.LayoutOptions.Height(38f)
			});
			Rect lastRect2 = GUILayoutUtility.GetLastRect();
			// The right badge shows the next level as Level + 1; for level 7 the badges read 7 and
			// 8.
			string text2 = (GameConnect.Level + 1).ToString();
			PlayerUI.TextShadow(lastRect2, text2, Styles.Text.GetStyle(MenuStrings.NextLevelStyle), Styles.Text.GetStyle(MenuStrings.NextLevelShadowStyle));
		}
		GUILayout.EndHorizontal();
		// Called after EndHorizontal, GetLastRect gives the whole level panel, so hovering
		// anywhere on it shows the "Exp of MaxExp" text.
		GUIHover.Hover(Event.current, LanguageManager.GetTextFormat(MenuStrings.ExperienceHoverText, new object[]
		{
			GameConnect.Exp,
			GameConnect.MaxExp
		}), GUILayoutUtility.GetLastRect());
		GUILayout.FlexibleSpace();
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal(GUIContent.none, Styles.Backgound.GetStyle(MenuStrings.MoneyPanelStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Width(310f),
			CCNetcodeRuntime.LayoutOptions.Height(68f)
		});
		GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Width(47f)
		});
		GUILayout.FlexibleSpace();
		GUILayout.Label(GUIContent.none, Styles.Ico.GetStyle(MenuStrings.MoneyStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Width(42f),
			CCNetcodeRuntime.LayoutOptions.Height(42f)
		});
		GUILayout.FlexibleSpace();
		GUILayout.EndVertical();
		GUILayout.Label(GameConnect.Money.ToString(), Styles.Label.GetStyle(MenuStrings.MoneyStyle), CCNetcodeRuntime.LayoutOptions.None);
		GUILayout.Space(7f);
		GUILayout.Label(GUIContent.none, Styles.Separators.GetStyle(MenuStrings.MoneyStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.Height(60f),
			CCNetcodeRuntime.LayoutOptions.Width(1f)
		});
		GUILayout.Space(7f);
		GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.MaxWidth(172f)
		});
		GUILayout.FlexibleSpace();
		if (GUILayout.Button(LanguageManager.GetText(MenuStrings.BuyMoneyText), Styles.Button.GetStyle(MenuStrings.BuyMoneyStyle), new GUILayoutOption[]
		{
			CCNetcodeRuntime.LayoutOptions.MinWidth(157f),
			CCNetcodeRuntime.LayoutOptions.Height(46f)
		}))
		{
			WebCall.BuyMoney(this);
		}
		// The badge rect starts from the Buy button's rect, is cut to 66 by 29 and moved 1 pixel
		// up and left, so it sits over the button's top-left corner; GUI.Label, not GUILayout,
		// keeps it out of the layout.
		Rect lastRect3 = GUILayoutUtility.GetLastRect();
		lastRect3.width = 66f;
		lastRect3.height = 29f;
		lastRect3.x -= 1f;
		lastRect3.y -= 1f;
		GUI.Label(lastRect3, GUIContent.none, Styles.Label.GetStyle(MenuStrings.BuyMoneyBadgeStyle));
		GUILayout.FlexibleSpace();
		GUILayout.EndVertical();
		GUILayout.EndHorizontal();
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		CCNetcodeRuntime.Outdated.MenuBar();
		// Shown on the same three tests OnEnable uses to allow connecting, inverted.
		if (GameConnect.Name == string.Empty || GameConnect.Name == MenuStrings.PlaceholderName || GameConnect.Name.Trim() == string.Empty)
		{
			SetNamePopup.OnGUI();
		}
		// Closes the scope opened at the top of OnGUI with the object that call returned.
		Safety("EndLegacyBackgroundInputScope", background);
	}

	/// <summary>
	/// Finds a type by name through Game.Foreign and calls its public static method called name
	/// with arg as the only parameter. When the type is not found it returns null and calls
	/// nothing, so the menu still draws.
	/// </summary>
	private static object Safety(string name, object arg)
	{
		System.Type t = CCNetcodeRuntime.Game.Foreign("CCGameSafetyRuntime.UiSafety", "CCBanNotice.Runtime");
		return t == null ? null : t.GetMethod(name).Invoke(null, new object[] { arg });
	}

	public MainMenu()
	{
	}
}
