/*
 * Draws a centred tab bar that has only a Friends tab, then draws the friends panel below it while
 * that tab is selected. A notice icon is added to the tab when there are pending friend requests
 * or new private messages and the tab is not already selected. Clicking the tab stores the
 * selection in MenuState, and Draw simply forwards to OnGUI.
 */
using CCNetcodeRuntime;
using UnityEngine;
using SkinManager = ep;
using SocialManager = io;

public class GUIComrads : MonoBehaviour
{
	public static void OnGUI()
	{
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[]
		{
			LayoutOptions.Width((float)Screen.width)
		});
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal(GUIContent.none, SkinManager.Backgound.GetStyle(GUIKeys.tab_menu_stile_MainTab), new GUILayoutOption[]
		{
			LayoutOptions.Height(41f)
		});
		GUIContent guicontent = new GUIContent(LanguageManager.GetText(GUIKeys.menu_tab_name_Friends_Label));
		// The FriendList null check comes first, so Request is only read once a friend list
		// exists.
		if ((SocialManager.Instance.FriendList != null && SocialManager.Instance.FriendList.Request.Count > 0) || SocialManager.NewPrivateMessages)
		{
			if (MenuState.ComradsMenuSelect != MenuState.MenuComrads.Friends)
			{
				guicontent.image = (Resources.Load(GUIKeys.icon_button_nitice_friend) as Texture);
			}
		}
		if (GUILayout.Button(guicontent, SkinManager.Button.GetStyle((MenuState.ComradsMenuSelect == MenuState.MenuComrads.Friends) ? GUIKeys.tab_menu_stile_MainTabOn : GUIKeys.tab_menu_stile_MainTab), new GUILayoutOption[]
		{
			LayoutOptions.Height(31f)
		}))
		{
			MenuState.ComradsMenuSelect = MenuState.MenuComrads.Friends;
		}
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.Space(5f);
		if (MenuState.ComradsMenuSelect == MenuState.MenuComrads.Friends)
		{
			GUIFriends.OnGUI();
		}
	}

	public static void Draw()
	{
		OnGUI();
	}
}
