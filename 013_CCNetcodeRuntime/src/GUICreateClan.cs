/*
 * Draws the clan creation form: a name field, a tag field, a row of emblem buttons, the creation
 * price and a create button, all inside a centred 755 by 454 panel. In immediate mode GUI
 * everything is rebuilt every frame, so the typed name, the tag and the chosen emblem live in
 * static fields that carry them from frame to frame. Errors come from ClanManager.CurrentLastError
 * and appear beside the field they concern. The create button passes the stored values to
 * ClanManager.Create, and Draw simply forwards to OnGUI.
 */
using System.Collections.Generic;
using CCNetcodeRuntime;
using UnityEngine;
using SkinManager = ep;
using TextUtils = eq;
using ClanManager = cf;
using Clan = bw;
using ClanArm = bx;
using ClanArms = by;

public class GUICreateClan : MonoBehaviour
{
	private void Update()
	{
	}

	private void Start()
	{
	}

	public static void OnGUI()
	{
		// When Gate returns true the method returns before any layout group is opened, so no Begin
		// or End calls are left unbalanced.
		if (ClanCreate.Gate())
		{
			return;
		}
		// Flexible space on both sides of the panel centres it horizontally. Every Begin call
		// below is closed by a matching End call in reverse order, because IMGUI layout throws
		// when groups are mismatched.
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical(GUIContent.none, SkinManager.Backgound.GetStyle(GUIKeys.panel_CreateClan_Background), new GUILayoutOption[]
		{
			LayoutOptions.Width(755f),
			LayoutOptions.Height(454f)
		});
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
		GUILayout.BeginHorizontal(GUIContent.none, SkinManager.Backgound.GetStyle(GUIKeys.panel_Header), LayoutOptions.None);
		GUILayout.Label(LanguageManager.GetText(GUIKeys.menu_tab_name_CreateClan_Label), SkinManager.Text.GetStyle(GUIKeys.panel_Header), LayoutOptions.None);
		// TextShadow draws into GetLastRect, so it has to follow the header Label directly or the
		// shadow lands on another control.
		TextUtils.TextShadow(GUILayoutUtility.GetLastRect(), LanguageManager.GetText(GUIKeys.menu_tab_name_CreateClan_Label), SkinManager.Text.GetStyle(GUIKeys.panel_Header), SkinManager.Text.GetStyle(GUIKeys.panel_Header_Shadow));
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.Label(GUIContent.none, SkinManager.Separators.GetStyle(GUIKeys.separator_Horizontal), new GUILayoutOption[]
		{
			LayoutOptions.Height(1f)
		});
		GUILayout.BeginHorizontal(GUIContent.none, SkinManager.Backgound.GetStyle(GUIKeys.panel_SubBar), new GUILayoutOption[]
		{
			LayoutOptions.Height(36f)
		});
		GUILayout.Space(15f);
		GUILayout.Label(LanguageManager.GetText(GUIKeys.label_CreateClan_Title), SkinManager.Text.GetStyle(GUIKeys.text_SubBar_Title), LayoutOptions.None);
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.Label(GUIContent.none, SkinManager.Separators.GetStyle(GUIKeys.separator_Horizontal), new GUILayoutOption[]
		{
			LayoutOptions.Height(1f)
		});
		GUILayout.Space(20f);
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[]
		{
			LayoutOptions.Height(43f)
		});
		GUILayout.Label(LanguageManager.GetText(GUIKeys.label_comrad_create_name_Label), SkinManager.Text.GetStyle(GUIKeys.text_Form_Label), new GUILayoutOption[]
		{
			LayoutOptions.Width(160f),
			LayoutOptions.Height(29f)
		});
		GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.None);
		// TextField returns the edited text, and writing it back into the static field keeps the
		// input alive on the next frame. The 64 is the maximum number of characters it accepts.
		GUICreateClan.s_create_user_name = GUILayout.TextField(GUICreateClan.s_create_user_name, 64, SkinManager.Main.textField, new GUILayoutOption[]
		{
			LayoutOptions.Height(32f),
			LayoutOptions.MaxWidth(257f),
			LayoutOptions.Width(257f)
		});
		GUILayout.Label(LanguageManager.GetText(GUIKeys.text_max_symbols), SkinManager.Text.GetStyle(GUIKeys.text_Form_Hint), LayoutOptions.None);
		GUILayout.EndVertical();
		// Only the five name-related error codes are shown on this row. CLAN_USER_LVL_LESS gets a
		// fixed localized message, and the other four get their text from ClanErrorDescriptions.
		if (ClanManager.CurrentLastError == ClanErrorInfo.ClanLastError.CLAN_NAME || ClanManager.CurrentLastError == ClanErrorInfo.ClanLastError.CLAN_NAME_LEN || ClanManager.CurrentLastError == ClanErrorInfo.ClanLastError.CLAN_NAME_EXIST || ClanManager.CurrentLastError == ClanErrorInfo.ClanLastError.CLAN_USER_LVL_LESS || ClanManager.CurrentLastError == ClanErrorInfo.ClanLastError.CLAN_CREATE_YOU_ARE_IN_CLAN)
		{
			GUILayout.Space(10f);
			if (ClanManager.CurrentLastError == ClanErrorInfo.ClanLastError.CLAN_USER_LVL_LESS)
			{
				GUILayout.Label(GUIKeys.CLAN_MESSAGE_FOR_ERROR + LanguageManager.GetText(GUIKeys.ClanWaitForCreationShowText), SkinManager.Text.GetStyle(GUIKeys.text_Form_Error), new GUILayoutOption[]
				{
					LayoutOptions.Height(29f)
				});
			}
			else
			{
				GUILayout.Label(GUIKeys.CLAN_MESSAGE_FOR_ERROR + ClanErrorDescriptions.GetDescription(ClanManager.CurrentLastError), SkinManager.Text.GetStyle(GUIKeys.text_Form_Error), new GUILayoutOption[]
				{
					LayoutOptions.Height(29f)
				});
			}
			GUILayout.FlexibleSpace();
		}
		GUILayout.EndHorizontal();
		GUILayout.Space(10f);
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[]
		{
			LayoutOptions.Height(43f)
		});
		GUILayout.Label(LanguageManager.GetText(GUIKeys.label_comrad_create_tag_Label), SkinManager.Text.GetStyle(GUIKeys.text_Form_Label), new GUILayoutOption[]
		{
			LayoutOptions.Width(160f),
			LayoutOptions.Height(29f)
		});
		GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.None);
		// Same pattern as the name field, but the tag is capped at 6 characters.
		GUICreateClan.s_create_user_tag = GUILayout.TextField(GUICreateClan.s_create_user_tag, 6, SkinManager.Main.textField, new GUILayoutOption[]
		{
			LayoutOptions.Height(32f),
			LayoutOptions.MaxWidth(257f),
			LayoutOptions.Width(257f)
		});
		GUILayout.Label(LanguageManager.GetText(GUIKeys.text_max_symbols1), SkinManager.Text.GetStyle(GUIKeys.text_Form_Hint), LayoutOptions.None);
		GUILayout.EndVertical();
		// The tag row shows only the three tag error codes, so each error appears beside just one
		// field.
		if (ClanManager.CurrentLastError == ClanErrorInfo.ClanLastError.CLAN_TAG || ClanManager.CurrentLastError == ClanErrorInfo.ClanLastError.CLAN_TAG_LEN || ClanManager.CurrentLastError == ClanErrorInfo.ClanLastError.CLAN_TAG_EXIST)
		{
			GUILayout.Space(10f);
			GUILayout.Label(GUIKeys.CLAN_MESSAGE_FOR_ERROR + ClanErrorDescriptions.GetDescription(ClanManager.CurrentLastError), SkinManager.Text.GetStyle(GUIKeys.text_Form_Error), new GUILayoutOption[]
			{
				LayoutOptions.Height(29f)
			});
			GUILayout.FlexibleSpace();
		}
		GUILayout.EndHorizontal();
		GUILayout.Space(10f);
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
		GUILayout.Label(LanguageManager.GetText(GUIKeys.label_comrad_create_armblazon_Label), SkinManager.Text.GetStyle(GUIKeys.text_Form_Label), new GUILayoutOption[]
		{
			LayoutOptions.Width(160f),
			LayoutOptions.Height(29f)
		});
		GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, LayoutOptions.None);
		GUILayout.BeginHorizontal(GUIContent.none, SkinManager.Backgound.GetStyle(GUIKeys.panel_Arms_Frame), new GUILayoutOption[]
		{
			LayoutOptions.Height(80f)
		});
		// Each pass draws one 64 by 64 button per default emblem. On a frame where nothing is
		// selected yet, the first emblem becomes the selection, so a later Create call never
		// receives null as long as DefaultArms has at least one entry.
		using (List<ClanArm>.Enumerator enumerator = ClanArms.DefaultArms.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				ClanArm arm = enumerator.Current;
				if (GUICreateClan.s_create_user_arm == null)
				{
					GUICreateClan.s_create_user_arm = arm;
				}
				// The casts to object force a reference comparison, so only the exact instance
				// stored in s_create_user_arm gets the selected style.
				if (GUILayout.Button((Texture)arm.Ico, SkinManager.Backgound.GetStyle(((object)GUICreateClan.s_create_user_arm == (object)arm) ? GUIKeys.button_Arm_Selected : GUIKeys.button_Arm_Normal), new GUILayoutOption[]
				{
					LayoutOptions.Width(64f),
					LayoutOptions.Height(64f)
				}))
				{
					// A click replaces the stored selection, and the new highlight shows from the
					// next frame onward.
					GUICreateClan.s_create_user_arm = arm;
				}
			}
		}
		GUILayout.EndHorizontal();
		GUILayout.Label(LanguageManager.GetText(GUIKeys.label_com_create_arm_comment_Label), SkinManager.Text.GetStyle(GUIKeys.text_Form_Hint), LayoutOptions.None);
		GUILayout.EndVertical();
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical(GUIContent.none, SkinManager.Backgound.GetStyle(GUIKeys.panel_SubBar), new GUILayoutOption[]
		{
			LayoutOptions.Height(50f)
		});
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[]
		{
			LayoutOptions.Height(37f)
		});
		GUILayout.FlexibleSpace();
		GUILayout.Label(LanguageManager.GetText(GUIKeys.lbl_CremtClan_left_money_Label), SkinManager.Text.GetStyle(GUIKeys.text_Price_Label), new GUILayoutOption[]
		{
			LayoutOptions.Height(37f)
		});
		GUILayout.Space(3f);
		GUILayout.Label(GUIContent.none, SkinManager.Ico.GetStyle(GUIKeys.icon_Coin), new GUILayoutOption[]
		{
			LayoutOptions.Width(36f),
			LayoutOptions.Height(37f)
		});
		GUILayout.Space(3f);
		// The price label shows ClanManager.CreatePrice as a plain number next to the coin icon.
		GUILayout.Label(ClanManager.CreatePrice.ToString(), SkinManager.Label.GetStyle(GUIKeys.icon_Coin), LayoutOptions.None);
		GUILayout.Space(10f);
		if (GUILayout.Button(LanguageManager.GetText(GUIKeys.btn_CreateClan_btnCreateClan_Label), SkinManager.Button.GetStyle(GUIKeys.button_CreateClan), new GUILayoutOption[]
		{
			LayoutOptions.Width(106f),
			LayoutOptions.Height(37f)
		}))
		{
			// No checks happen here. The current name, tag and emblem are passed unchanged, and
			// the form only shows whatever CurrentLastError holds when it is drawn.
			ClanManager.Create(GUICreateClan.s_create_user_name, GUICreateClan.s_create_user_tag, GUICreateClan.s_create_user_arm);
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

	public static void Draw()
	{
		OnGUI();
	}

	private void UpdateMasterBalance()
	{
	}

	private void UpdateGoldBalance()
	{
	}

	private static Vector2 s_scroll_clans = new Vector2(0f, 0f);

	/// <summary>
	/// This field and the two below it are static, so they are shared by every GUICreateClan
	/// instance. Nothing in the form resets them, so the input survives closing and reopening it.
	/// </summary>
	private static string s_create_user_name = string.Empty;

	private static string s_create_user_tag = string.Empty;

	/// <summary>
	/// A null value means no emblem has been chosen yet. The emblem loop fills it with the first
	/// default emblem the first time the form is drawn.
	/// </summary>
	private static ClanArm s_create_user_arm = null;
}
