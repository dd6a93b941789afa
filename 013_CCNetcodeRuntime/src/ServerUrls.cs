/*
 * Builds request addresses from one stored server base and the current credentials. Most getters
 * join MAIN_SERVER, a path constant and FORMAT_URL, which adds the token from ie.ccid and the user
 * id from ie.UserID; others put cq.SessionAuth between base and path, or add no credentials.
 * Getters are recomputed on each read, so they follow whatever base and token are current. Setting
 * MAIN_SERVER or SERVER_ROOT normalises the base and refreshes or clears the token; until one of
 * them is set, addresses built on MAIN_SERVER start with their path alone.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using ServerUrls = mp;

public static class mp
{
	/// <summary>
	/// Shares 扸.噃 with CLAN_JOIN_URL, so both yield the same string and must change together.
	/// </summary>
	public static string CLAN_JOIN_REQUEST_URL
	{
		// Example of the common shape: with base B, path P, token T and user id 7 the result is B
		// + P + 扸.噴 + T + 扸.噵 + "7".
		get { return ServerUrls.MAIN_SERVER + 扸.噃 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_CHANGE_OWNER_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噄 + ServerUrls.FORMAT_URL; }
	}

	public static string STATISTIC_CLEAR_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噅 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_INFO_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噆 + ServerUrls.FORMAT_URL; }
	}

	public static string WEAPON_PURCHASE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噇 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// The name is inserted as given between 扸.噈 and 扸.噉, with no FORMAT_URL credentials;
	/// GetMapLoadingUrl builds the identical string.
	/// </summary>
	public static string GetMapFileUrl(string mapName)
	{
		return ServerUrls.MAIN_SERVER + 扸.噈 + mapName + 扸.噉;
	}

	public static string CLAN_BUY_REQUEST_URL
	{
		// Path and extra parameters are literals here, and the fixed parameters come after the
		// FORMAT_URL credentials rather than before them.
		get { return ServerUrls.MAIN_SERVER + "/coin.php" + ServerUrls.FORMAT_URL + "&page=clan&act=buyReq"; }
	}

	public static string CLAN_ACCESS_LEVEL_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噋 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// Read from cq.SessionAuth on each use; when the setters' regex fails it is cleared, and every
	/// session-based address here then has its path directly after the base.
	/// </summary>
	private static string SESSION_AUTH
	{
		get { return global::cq.SessionAuth; }
	}

	public static string USER_SET_WEAPON_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噌 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// Same backing value as ACCESS_TOKEN: ie.ccid, which the setters fill from regex group 1 or
	/// clear.
	/// </summary>
	public static string REFRESH_TOKEN
	{
		get { return global::ie.ccid; }
	}

	public static string CLAN_TAG_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噍 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// 扸.噎 is shared by USER_INFO_URL, USER_PROFILE_URL, USER_DETAILS_URL, USER_INFO_EXTENDED_URL,
	/// USER_INFO_VIEW_URL and USER_STATS_URL, so all six yield the same string.
	/// </summary>
	public static string USER_INFO_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噎 + ServerUrls.FORMAT_URL; }
	}

	public static string TAUNT_PURCHASE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噏 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// Same source as PLAYER_ID; FORMAT_URL appends it as decimal text.
	/// </summary>
	public static int USER_ID
	{
		get { return global::ie.UserID; }
	}

	public static string CLAN_DEPOSIT_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噐 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_GET_EXTRA_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噑 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// Identical to TAUNT_PURCHASE_URL, since both use 扸.噏.
	/// </summary>
	public static string BUY_TAUNT_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噏 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_ARMS_LIST_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噒 + ServerUrls.FORMAT_URL; }
	}

	public static string ABILITIES_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噓 + ServerUrls.FORMAT_URL; }
	}

	public static string BUY_ENHANCER_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噔 + ServerUrls.FORMAT_URL; }
	}

	public static string USER_PROFILE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噎 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_CHANGE_NAME_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噕 + ServerUrls.FORMAT_URL; }
	}

	public static string ABILITY_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噓 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_KICK_MEMBER_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噖 + ServerUrls.FORMAT_URL; }
	}

	public static string USER_DETAILS_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噎 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// Identical to MAPS_URL.
	/// </summary>
	public static string MAP_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噗 + ServerUrls.FORMAT_URL; }
	}

	public static string USER_INFO_EXTENDED_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噎 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_EXTRA_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噑 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_SET_ARM_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噘 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_SET_PAGE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噙 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_REMOVE_MEMBER_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噖 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// Session form: base, then cq.SessionAuth, then 扸.噚, with no FORMAT_URL suffix; USER_UID_URL
	/// builds the same string.
	/// </summary>
	public static string USER_INFO_UID
	{
		get { return ServerUrls.MAIN_SERVER + ServerUrls.SESSION_AUTH + 扸.噚; }
	}

	public static string USER_INFO_VIEW_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噎 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_LEAVE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噛 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_DECLINE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噜 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// 扸.噝 is shared by CHANGE_NAME_URL, CHANGE_NAME_PAYED_URL, NAME_CHANGE_URL,
	/// NAME_CHANGE_PAYED_URL, NAME_CHECK_URL and CHECK_NAME_URL, so all six are the same address.
	/// </summary>
	public static string CHANGE_NAME_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噝 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_DESCRIPTION_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噞 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// No FORMAT_URL suffix, so neither token nor user id is included; BANNERS_URL is identical.
	/// </summary>
	public static string ACTION_BANNERS_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噟; }
	}

	public static string USER_INVENTORY
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噠 + ServerUrls.FORMAT_URL; }
	}

	public static string BANNERS_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噟; }
	}

	public static string BUY_WEAPON_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噇 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_GET_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噆 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_SEARCH_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噡 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_ADD_SLOT_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噢 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_MEMBERS_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噣 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_INIVTES_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噤 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// 扸.噥 also backs ACHIEVEMENTS_URL, ACHIEVEMENTS_LITE_URL and ACHIEVEMENT_LITE_URL, giving four
	/// equal strings.
	/// </summary>
	public static string ACHIEVEMENT_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噥 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_EXPAND_MEMBER_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噢 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// Base plus 扸.噦 only, with no credentials; ASSEMBLAGE_URL is the same.
	/// </summary>
	public static string LOADOUT_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噦; }
	}

	/// <summary>
	/// Session form with 扸.噧; CLAN_BUY_ENHANCER_URL returns the same string.
	/// </summary>
	public static string CLAN_ENHANCER_PURCHASE_URL
	{
		get { return ServerUrls.MAIN_SERVER + ServerUrls.SESSION_AUTH + 扸.噧; }
	}

	public static string CLAN_REJECT_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噜 + ServerUrls.FORMAT_URL; }
	}

	public static string MAPS_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噗 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// Identical to LEAGUE_RATING_URL, both built on 扸.器.
	/// </summary>
	public static string TOP_RATING_LEAGUE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.器 + ServerUrls.FORMAT_URL; }
	}

	public static string ACHIEVEMENTS_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噥 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_BUY_ENHANCER_URL
	{
		get { return ServerUrls.MAIN_SERVER + ServerUrls.SESSION_AUTH + 扸.噧; }
	}

	public static string CHARACTER_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噩; }
	}

	public static string CLAN_ACCESS_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噪 + ServerUrls.FORMAT_URL; }
	}

	public static string TOP_YESTERDAY_BEST_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噫; }
	}

	public static string CLAN_CHANGE_TAG_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噍 + ServerUrls.FORMAT_URL; }
	}

	public static string USER_UID_URL
	{
		get { return ServerUrls.MAIN_SERVER + ServerUrls.SESSION_AUTH + 扸.噚; }
	}

	public static string CLAN_CHANGE_PAGE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噙 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// The token follows 扸.噬 directly instead of going through FORMAT_URL, so the user id is left
	/// out; AUTH_VALIDATE_URL is the same.
	/// </summary>
	public static string AUTH_CHECK_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噬 + ServerUrls.REFRESH_TOKEN; }
	}

	public static string ASSEMBLAGE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噦; }
	}

	public static string CLAN_APPROVE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噭 + ServerUrls.FORMAT_URL; }
	}

	public static string GetMapLoadingUrl(string a)
	{
		return ServerUrls.MAIN_SERVER + 扸.噈 + a + 扸.噉;
	}

	public static string ACTION_PICTURE_URL
	{
		// Returns 扸.噮 unchanged, independent of MAIN_SERVER and credentials; ACTION_IMAGE_URL
		// returns the same constant.
		get { return 扸.噮; }
	}

	public static string CLAN_DEL_EVENT_URL
	{
		// Uses a literal path rather than a 扸 constant.
		get { return ServerUrls.MAIN_SERVER + "/clan/event/delete" + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_ACCEPT_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噭 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_FOUND_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噰 + ServerUrls.FORMAT_URL; }
	}

	public static string CHARACTERS_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噩; }
	}

	public static string BUY_WEAR_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噱 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_CHANGE_ARM_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噘 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// Shares the mainServer field with MAIN_SERVER, and its setter repeats MAIN_SERVER's setter
	/// step for step, so a change to one must be copied to the other.
	/// </summary>
	public static string SERVER_ROOT
	{
		get
		{
			return ServerUrls.mainServer;
		}
		set
		{
			// Null or empty input is ignored, leaving the previous base and token in place.
			if (string.IsNullOrEmpty(value))
			{
				return;
			}
			string text = value;
			// Everything from the first '?' on is dropped before trimming, so a '/' inside the
			// query cannot choose the cut point.
			int num = value.IndexOf('?');
			if (num >= 0)
			{
				text = value.Substring(0, num);
			}
			// Cuts at the last '/' and appends 扸.噲. Example: "h/a/b.php?x=1" becomes "h/a/b.php",
			// then "h/a" + 扸.噲; a trailing slash, as in "h/a/", also gives "h/a" + 扸.噲.
			int num2 = text.LastIndexOf('/');
			if (num2 >= 0)
			{
				text = text.Substring(0, num2) + 扸.噲;
			}
			else
			{
				// With no '/' at all, the whole remaining text is kept and 扸.噲 is added to it.
				text += 扸.噲;
			}
			// The base is stored before the regex runs, so it changes even when the token is
			// cleared below.
			ServerUrls.mainServer = text;
			// The regex runs on the original value, so it also sees the query part that was cut
			// from the stored base.
			Match match = Regex.Match(value, 扸.噳);
			if (match.Success)
			{
				// Group 1 becomes ie.ccid, read by REFRESH_TOKEN, ACCESS_TOKEN and FORMAT_URL;
				// cq.SessionAuth is left as it was on this branch.
				string token = match.Groups[1].Value;
				global::ie.ccid = token;
			}
			else
			{
				// With no match, both credentials are cleared, so FORMAT_URL carries an empty
				// token and session-based addresses lose their session part.
				global::cq.SessionAuth = string.Empty;
				global::ie.ccid = string.Empty;
			}
		}
	}

	/// <summary>
	/// Same as TOP_YESTERDAY_BEST_URL: base plus 扸.噫, with no credentials.
	/// </summary>
	public static string YESTERDAY_BEST_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噫; }
	}

	public static string ACCESS_TOKEN
	{
		get { return global::ie.ccid; }
	}

	public static string BUY_WEAPON_UPGRADE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噶 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_REMOVE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噷 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_FIND_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噡 + ServerUrls.FORMAT_URL; }
	}

	public static string CHANGE_NAME_PAYED_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噝 + ServerUrls.FORMAT_URL; }
	}

	public static int PLAYER_ID
	{
		get { return global::ie.UserID; }
	}

	public static string CLAN_ARMS_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噒 + ServerUrls.FORMAT_URL; }
	}

	public static string STATISTIC_RESET_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噅 + ServerUrls.FORMAT_URL; }
	}

	public static string USER_EQUIP_VIEW_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噸 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// Session form with 扸.噹; MAP_BUY_URL is identical.
	/// </summary>
	public static string MAP_PURCHASE_URL
	{
		get { return ServerUrls.MAIN_SERVER + ServerUrls.SESSION_AUTH + 扸.噹; }
	}

	public static string WEAPON_UPGRADE_PURCHASE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噶 + ServerUrls.FORMAT_URL; }
	}

	public static string BUY_ABILITY_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噺 + ServerUrls.FORMAT_URL; }
	}

	public static string WEAR_PURCHASE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噱 + ServerUrls.FORMAT_URL; }
	}

	public static string SHOP_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噻 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// Session form with 扸.噼, identical to MAP_TRIAL_URL.
	/// </summary>
	public static string MAP_TRY_URL
	{
		get { return ServerUrls.MAIN_SERVER + ServerUrls.SESSION_AUTH + 扸.噼; }
	}

	public static string CLAN_CHANGE_ACCESS_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噪 + ServerUrls.FORMAT_URL; }
	}

	public static string ENHANCER_PURCHASE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噔 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// Returns an empty string rather than an address; GET_WEAPON_URL does the same.
	/// </summary>
	public static string WEAPON_LIST_URL
	{
		get { return string.Empty; }
	}

	public static string CLAN_RENAME_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噕 + ServerUrls.FORMAT_URL; }
	}

	public static string ABILITY_PURCHASE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噺 + ServerUrls.FORMAT_URL; }
	}

	public static string ACTION_IMAGE_URL
	{
		get { return 扸.噮; }
	}

	/// <summary>
	/// Session form with 扸.噊 and no FORMAT_URL suffix.
	/// </summary>
	public static string SESSION_ACTION_URL
	{
		get { return ServerUrls.MAIN_SERVER + ServerUrls.SESSION_AUTH + 扸.噊; }
	}

	public static string MAP_TRIAL_URL
	{
		get { return ServerUrls.MAIN_SERVER + ServerUrls.SESSION_AUTH + 扸.噼; }
	}

	/// <summary>
	/// Session form with 扸.噽; TOP_RATING_URL returns the same string.
	/// </summary>
	public static string RATING_TOP_URL
	{
		get { return ServerUrls.MAIN_SERVER + ServerUrls.SESSION_AUTH + 扸.噽; }
	}

	public static string CLAN_EVENTS_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噾 + ServerUrls.FORMAT_URL; }
	}

	public static string ACHIEVEMENTS_LITE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噥 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_ADD_MONEY_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噐 + ServerUrls.FORMAT_URL; }
	}

	public static string NAME_CHANGE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噝 + ServerUrls.FORMAT_URL; }
	}

	public static string LEAGUE_RATING_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.器 + ServerUrls.FORMAT_URL; }
	}

	public static string TOP_RATING_URL
	{
		get { return ServerUrls.MAIN_SERVER + ServerUrls.SESSION_AUTH + 扸.噽; }
	}

	public static string NAME_CHANGE_PAYED_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噝 + ServerUrls.FORMAT_URL; }
	}

	public static string SEARCH_PLAYER_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噿 + ServerUrls.FORMAT_URL; }
	}

	public static string MAP_BUY_URL
	{
		get { return ServerUrls.MAIN_SERVER + ServerUrls.SESSION_AUTH + 扸.噹; }
	}

	public static string CLAN_MEMBER_LIST_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噣 + ServerUrls.FORMAT_URL; }
	}

	public static string USER_SET_TAUNT_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.嚀 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_DELETE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噷 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_CREATE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噰 + ServerUrls.FORMAT_URL; }
	}

	public static string SHOP_ITEMS_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噻 + ServerUrls.FORMAT_URL; }
	}

	public static string NAME_CHECK_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噝 + ServerUrls.FORMAT_URL; }
	}

	public static string PLAYER_SEARCH_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噿 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_COEFFICIENT_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.嚁 + ServerUrls.FORMAT_URL; }
	}

	public static string USER_SET_VIEW_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噸 + ServerUrls.FORMAT_URL; }
	}

	public static string USER_EQUIP_TAUNT_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.嚀 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// The getter returns the base exactly as the setter stored it; the setter follows the same
	/// steps as SERVER_ROOT's.
	/// </summary>
	public static string MAIN_SERVER
	{
		get
		{
			return ServerUrls.mainServer;
		}
		set
		{
			if (string.IsNullOrEmpty(value))
			{
				return;
			}
			string text = value;
			int num = value.IndexOf('?');
			if (num >= 0)
			{
				text = value.Substring(0, num);
			}
			int num2 = text.LastIndexOf('/');
			if (num2 >= 0)
			{
				text = text.Substring(0, num2) + 扸.噲;
			}
			else
			{
				text += 扸.噲;
			}
			ServerUrls.mainServer = text;
			Match match = Regex.Match(value, 扸.噳);
			if (match.Success)
			{
				string token = match.Groups[1].Value;
				global::ie.ccid = token;
			}
			else
			{
				global::cq.SessionAuth = string.Empty;
				global::ie.ccid = string.Empty;
			}
		}
	}

	public static string GET_WEAPON_URL
	{
		get { return string.Empty; }
	}

	public static string CHECK_NAME_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噝 + ServerUrls.FORMAT_URL; }
	}

	public static string EVENT_CONFIRM
	{
		get { return ServerUrls.MAIN_SERVER + 扸.嚂 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// Session form with 扸.噯, carrying cq.SessionAuth instead of the token and user id.
	/// </summary>
	public static string SESSION_STATUS_URL
	{
		get { return ServerUrls.MAIN_SERVER + ServerUrls.SESSION_AUTH + 扸.噯; }
	}

	public static string USER_STATS_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噎 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_CHANGE_KOEF_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.嚁 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_EXIT_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噛 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_GET_EVENT_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噾 + ServerUrls.FORMAT_URL; }
	}

	public static string USER_EQUIP_WEAPON_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噌 + ServerUrls.FORMAT_URL; }
	}

	public static string AUTH_VALIDATE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噬 + ServerUrls.REFRESH_TOKEN; }
	}

	public static string CLAN_CHANGE_ACCESS_LVL_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噋 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_TRANSFER_OWNER_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噄 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_INVITE_LIST_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噤 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_CHANGE_DESC_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噞 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// Evaluated on each read, so it always carries the current token and id. Example: token "T"
	/// and id 42 give 扸.噴 + "T" + 扸.噵 + "42"; with an empty token the result is 扸.噴 + 扸.噵 + "42".
	/// </summary>
	private static string FORMAT_URL
	{
		get { return 扸.噴 + ServerUrls.REFRESH_TOKEN + 扸.噵 + ServerUrls.USER_ID; }
	}

	public static string ACHIEVEMENT_LITE_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噥 + ServerUrls.FORMAT_URL; }
	}

	public static string CLAN_JOIN_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噃 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// Identical to USER_INVENTORY, both built on 扸.噠.
	/// </summary>
	public static string INVENTORY_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.噠 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// Identical to EVENT_CONFIRM.
	/// </summary>
	public static string EVENT_CONFIRM_URL
	{
		get { return ServerUrls.MAIN_SERVER + 扸.嚂 + ServerUrls.FORMAT_URL; }
	}

	/// <summary>
	/// Starts empty and changes only through the MAIN_SERVER and SERVER_ROOT setters.
	/// </summary>
	private static string mainServer = string.Empty;

	public static int Revision = 1;
}
