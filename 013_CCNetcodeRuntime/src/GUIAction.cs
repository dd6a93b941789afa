/*
 * Draws a 760-wide promotion area with Unity GUILayout. On the left is an optional column of
 * package tiles from ActionPackageManager's list. On the right is a 333-wide column showing the
 * current action's poster, with an optional button laid over it. A click on a tile's small hotspot
 * or on the poster button calls Click on that package or action. OnGUIOrganized and OnGUI build
 * the same layout and must run inside an OnGUI pass.
 */
using UnityEngine;
using CCNetcodeRuntime;
using ActionManager = u;

public class GUIAction : MonoBehaviour {
	
	public static void OnGUIOrganized() {
		GUILayout.Space(46f);	
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
		{
			GUILayout.FlexibleSpace();
			
			GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.Width(760f));
			{
				// With no packages the left column is skipped, and the following flexible space
				// pushes the poster column to the right.
				if(ActionPackageManager.get_PackageList().Count > 0) {
					GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.Height(413f));
					{
						GUILayout.Label(LanguageManager.GetText(扸.廴), ep.Backgound.GetStyle(扸.廵), LayoutOptions.Height(33f));
						
						foreach(ActionPackage x in ActionPackageManager.get_PackageList()) {
							// A flexible space before each tile spreads the tiles down the
							// 413-tall column, below the 33-tall header.
							GUILayout.FlexibleSpace();
							
							GUILayout.Label(x.get_Ico(), ep.Backgound.GetStyle(扸.嫰), LayoutOptions.Width(111f), LayoutOptions.Height(111f));
						
							// The hotspot is placed relative to the tile just drawn, spanning x+80
							// to x+105 and y+7 to y+32, in the upper right of the 111-square icon.
							var rect = GUILayoutUtility.GetLastRect();
							rect.x += 80f;
							rect.y += 7f;
							rect.width = 25f;
							rect.height = 25f;
							
							// OfferTile's bool result decides whether this package's Click runs.
							if(RecoveryBootstrap.OfferTile(rect, GUIContent.none, ep.Button.GetStyle(扸.延))) {
								x.Click();
							}
						}
						
						// With fewer than three tiles, an extra gap after the last one keeps it
						// off the column's bottom edge.
						if(ActionPackageManager.get_PackageList().Count < 3) {
							GUILayout.FlexibleSpace();
						}
					}
					GUILayout.EndVertical();
				}
				
				GUILayout.FlexibleSpace();
				
				GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.Width(333f), LayoutOptions.Height(454f));
				{
					var action = ActionManager.get_Action();
					// The poster comes from ThemeUi.Poster given the action and its icon, cast to
					// Texture for the label.
					GUILayout.Label((Texture)CCNetcodeRuntime.ThemeUi.Poster(action, action.get_Ico()), ep.Backgound.GetStyle(扸.嫰), LayoutOptions.Width(333f), LayoutOptions.Height(413f));
					
					// The button exists only when the action's button text is non-empty; that text
					// is passed to LanguageManager.GetText.
					if(ActionManager.get_Action().get_ButtonText() != string.Empty) {
						// Button spans x+163 to x+320 and y+351 to y+397 inside the 333 by 413
						// poster, near its lower right.
						var rect = GUILayoutUtility.GetLastRect();
						rect.x += 163f;
						rect.y += 351f;
						rect.width = 157f;
						rect.height = 46f;
						
						if(GUI.Button(rect, LanguageManager.GetText(ActionManager.get_Action().get_ButtonText()), ep.Button.GetStyle(扸.堛))) {
							ActionManager.get_Action().Click();
						}
					}
				}
				GUILayout.EndVertical();
				
				GUILayout.Space(10f);
			}
			GUILayout.EndHorizontal();
			
			GUILayout.FlexibleSpace();
		}
		GUILayout.EndHorizontal();
	}
	
	/// <summary>
	/// Same layout and click handling as OnGUIOrganized.
	/// </summary>
	public static void OnGUI() {
		GUILayout.Space(46f);	
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
		{
			GUILayout.FlexibleSpace();
			
			GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.Width(760f));
			{
				if(ActionPackageManager.get_PackageList().Count > 0) {
					GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.Height(413f));
					{
						GUILayout.Label(LanguageManager.GetText(扸.廴), ep.Backgound.GetStyle(扸.廵), LayoutOptions.Height(33f));
						
						foreach(ActionPackage x in ActionPackageManager.get_PackageList()) {
							GUILayout.FlexibleSpace();
							
							GUILayout.Label(x.get_Ico(), ep.Backgound.GetStyle(扸.嫰), LayoutOptions.Width(111f), LayoutOptions.Height(111f));
						
							var rect = GUILayoutUtility.GetLastRect();
							rect.x += 80f;
							rect.y += 7f;
							rect.width = 25f;
							rect.height = 25f;
							
							// A true result triggers this package's Click.
							if(RecoveryBootstrap.OfferTile(rect, GUIContent.none, ep.Button.GetStyle(扸.延))) {
								x.Click();
							}
						}
						
						if(ActionPackageManager.get_PackageList().Count < 3) {
							GUILayout.FlexibleSpace();
						}
					}
					GUILayout.EndVertical();
				}
				
				GUILayout.FlexibleSpace();
				
				GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.Width(333f), LayoutOptions.Height(454f));
				{
					var action = ActionManager.get_Action();
					GUILayout.Label((Texture)CCNetcodeRuntime.ThemeUi.Poster(action, action.get_Ico()), ep.Backgound.GetStyle(扸.嫰), LayoutOptions.Width(333f), LayoutOptions.Height(413f));
					
					if(ActionManager.get_Action().get_ButtonText() != string.Empty) {
						var rect = GUILayoutUtility.GetLastRect();
						rect.x += 163f;
						rect.y += 351f;
						rect.width = 157f;
						rect.height = 46f;
						
						// The action is fetched again for the button text and for Click.
						if(GUI.Button(rect, LanguageManager.GetText(ActionManager.get_Action().get_ButtonText()), ep.Button.GetStyle(扸.堛))) {
							ActionManager.get_Action().Click();
						}
					}
				}
				GUILayout.EndVertical();
				
				GUILayout.Space(10f);
			}
			GUILayout.EndHorizontal();
			
			GUILayout.FlexibleSpace();
		}
		GUILayout.EndHorizontal();
	}
}
