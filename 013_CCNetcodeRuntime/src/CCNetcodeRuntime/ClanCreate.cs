/*
 * Draws a replacement create-clan form when the player already belongs to a clan, by reaching into
 * game types through reflection. Gate binds the needed getters and skin styles once through Bind.
 * It then reads the own clan's id, name and founder and picks Russian or English wording through
 * Language. Next it lays the form out with GUILayout, so it is for an OnGUI pass, and opens the
 * own clan's page when the button is pressed. Any failure before drawing returns false so the
 * caller keeps the stock form, and each kind of failure warns only once.
 */
using UnityEngine;
using System;
using System.Reflection;

namespace CCNetcodeRuntime
{
	public static class ClanCreate
	{
		/// <summary>
		/// Stat includes DeclaredOnly, so static getters must be declared on the searched type
		/// itself; Inst also accepts inherited instance getters.
		/// </summary>
		private const BindingFlags Stat =
			BindingFlags.DeclaredOnly| BindingFlags.Public| BindingFlags.NonPublic| BindingFlags.Static;
		private const BindingFlags Inst =
			BindingFlags.Public| BindingFlags.NonPublic| BindingFlags.Instance;

		/// <summary>
		/// Sizes in GUI pixels for the centered text block, the square emblem and the button.
		/// </summary>
		private const float BlockWidth= 460f;
		private const float Emblem= 100f;
		private const float ButtonHeight= 37f;
		private const float ButtonMinWidth= 150f;
		/// <summary>
		/// Longer clan names are cut to 40 characters plus "...", so a 45-character name shows as
		/// 43 characters.
		/// </summary>
		private const int NameLimit= 40;

		/// <summary>
		/// Filled once by Bind; _arm, _icon and _shadow may stay null and only drop the emblem or
		/// the title shadow.
		/// </summary>
		private static MethodInfo _ownClan, _clanId, _clanName, _founderId, _userId,
			_view, _text, _shadow, _arm, _icon;
		private static GUIStyle _window, _headBack, _head, _headShadow, _separator,
			_heading, _body, _button;
		private static bool _russian;
		/// <summary>
		/// -1 matches no frame, so the first Language call always reads the texts.
		/// </summary>
		private static int _languageFrame= -1;
		/// <summary>
		/// _bound marks that Bind has run and _ready holds its result; the two failed flags keep
		/// each warning to one.
		/// </summary>
		private static bool _bound;
		private static bool _ready;
		private static bool _failed;
		private static bool _viewFailed;
		private static string _myClan= "";
		private static string _createClan= "";

		/* The create-clan form while the player is already in a clan: it names
		the clan, tells how to make room for a new one and offers one button to
		the own clan's page. False leaves the stock form in place. */
		public static bool Gate()
		{
			// A failed Bind is not retried, so after one failure the stock form is shown for the
			// rest of the session.
			if (!Bind()) return false;
			// Declared outside the try so the layout after it can use what the reflected calls
			// produced.
			int id;
			string head;
			string note;
			string go;
			float width;
			bool has;
			Texture emblem;
			try
			{
				object clan= _ownClan.Invoke(null, null);
				if (clan== null) return false;
				id= (int)_clanId.Invoke(clan, null);
				// An id of zero or less is treated as no clan, leaving the stock form.
				if (id<= 0) return false;
				string name= _clanName.Invoke(clan, null) as string ?? "";
				if (name.Length> NameLimit) name= name.Substring(0, NameLimit)+ "...";
				// The leader wording applies when the founder's id equals the current user's id.
				bool leader= (int)_founderId.Invoke(clan, null)==(int)_userId.Invoke(null, null);
				Language();
				if (_russian)
				{
					head= leader
						? "Вы глава клана «"+ name+ "»"
						: "Вы уже состоите в клане «"+ name+ "»";
					note= leader
						? "Чтобы создать новый клан, передайте главенство другому участнику "+
							"или распустите нынешний — это делается в разделе «"+ _myClan+ "»."
						: "Чтобы создать свой клан, сначала выйдите из нынешнего — это "+
							"делается в разделе «"+ _myClan+ "».";
					go= "В мой клан";
				}
				else
				{
					head= leader
						? "You lead the clan \""+ name+ "\""
						: "You are already in the clan \""+ name+ "\"";
					note= leader
						? "To create a new clan, hand the lead to another member or "+
							"disband this one in \""+ _myClan+ "\"."
						: "To create your own clan, leave this one first in \""+ _myClan+ "\".";
					go= "My clan";
				}
				// Button width is the text width plus 24, but at least 150: a 90-pixel label gives
				// 150, a 140-pixel one gives 164.
				width= Mathf.Max(ButtonMinWidth,
					_button.CalcSize(new GUIContent(go)).x+ 24f);
				/* The emblem is shown where the clan has one; otherwise the form
				is the same without it. */
				object arm= _arm== null ? null : _arm.Invoke(clan, null);
				// An arm without an icon getter counts as no emblem; a null texture still reserves
				// the 100×100 space.
				has= arm!= null && _icon!= null;
				emblem= has ? _icon.Invoke(arm, null) as Texture : null;
			}
			catch (Exception ex)
			{
				// All reflected reads happen before any GUILayout call, so returning here leaves
				// no Begin without its End.
				if (!_failed)
					Debug.LogWarning("[CCNetcode] clan create: "+ Inner(ex)+ "; the stock form is shown");
				_failed= true;
				return false;
			}
			GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none);
			GUILayout.FlexibleSpace();
			GUILayout.BeginVertical(GUIContent.none, _window, GUILayout.Width(755f), GUILayout.Height(454f));
			GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none);
			GUILayout.BeginHorizontal(GUIContent.none, _headBack);
			GUILayout.Label(_createClan, _head);
			// Drawn only on Repaint; GetLastRect then gives the title label's rect for the shadow
			// helper.
			if (_shadow!= null && Event.current.type==EventType.Repaint)
				Shadow(GUILayoutUtility.GetLastRect());
			GUILayout.EndHorizontal();
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			GUILayout.Label(GUIContent.none, _separator, GUILayout.Height(1f));
			GUILayout.FlexibleSpace();
			GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none);
			GUILayout.FlexibleSpace();
			GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, GUILayout.Width(BlockWidth));
			if (has)
			{
				GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none);
				GUILayout.FlexibleSpace();
				GUILayout.Label(emblem== null ? GUIContent.none : new GUIContent(emblem),
					GUIStyle.none, GUILayout.Width(Emblem), GUILayout.Height(Emblem));
				GUILayout.FlexibleSpace();
				GUILayout.EndHorizontal();
				GUILayout.Space(12f);
			}
			GUILayout.Label(head, _heading, GUILayout.ExpandWidth(true));
			GUILayout.Space(10f);
			GUILayout.Label(note, _body, GUILayout.ExpandWidth(true));
			GUILayout.Space(22f);
			GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none);
			GUILayout.FlexibleSpace();
			bool pressed= GUILayout.Button(go, _button, GUILayout.Width(width),
				GUILayout.Height(ButtonHeight));
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			GUILayout.EndVertical();
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			// Two flexible spaces below against one above split the free height 1:2, placing the
			// block in the upper third.
			GUILayout.FlexibleSpace();
			GUILayout.FlexibleSpace();
			GUILayout.Space(15f);
			GUILayout.EndVertical();
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			// The page is opened after every layout group is closed, so a throwing call cannot
			// leave the groups unbalanced.
			if (pressed)
			{
				try { _view.Invoke(null, new object[]{id}); }
				catch (Exception ex)
				{
					if (!_viewFailed)
						Debug.LogWarning("[CCNetcode] clan create: opening the own clan failed: "+ Inner(ex));
					_viewFailed= true;
				}
			}
			// True even when opening the page failed, so the stock form stays hidden.
			return true;
		}

		/* The language is read once a frame. */
		private static void Language()
		{
			// OnGUI runs several events per frame; this guard reads the texts only on the first of
			// them.
			if (_languageFrame== Time.frameCount) return;
			_languageFrame= Time.frameCount;
			_createClan= Text("Create clan");
			_myClan= Text("My Clan");
			// Russian is chosen when the localized title holds any Cyrillic letter.
			_russian= Cyrillic(_createClan);
		}

		/* An empty answer falls back to the key. */
		private static string Text(string key)
		{
			// A non-string result becomes null through the cast and also falls back to the key.
			string answer= _text.Invoke(null, new object[]{key}) as string;
			return !string.IsNullOrEmpty(answer) ? answer : key;
		}

		/* The shadow under the top label, drawn by the game's own helper; a
		failing helper is not called again. */
		private static void Shadow(Rect rect)
		{
			// Clearing _shadow makes the check in Gate skip the helper from then on.
			try { _shadow.Invoke(null, new object[]{rect, _createClan, _head, _headShadow}); }
			catch (Exception) { _shadow= null; }
		}

		private static bool Bind()
		{
			if (_bound) return _ready;
			_bound= true;
			try
			{
				Type account= Game.Find("ie");
				Type clanType= Game.Find("bw");
				Type view= Game.Find("cf");
				Type text= Game.Find("LanguageManager");
				Type skins= Game.Find("ep");
				Type widgets= Game.Find("eq");
				Type arms= Game.Find("bx");
				// The widget and arm types are optional; the other five are required.
				if (account== null || clanType== null || view== null || text== null || skins== null)
					throw new InvalidOperationException("types");
				_ownClan= Getter(account, "get_Clan", Stat, clanType);
				_userId= Getter(account, "get_UserID", Stat, typeof(int));
				_clanId= Getter(clanType, "get_ClanID", Inst, typeof(int));
				_clanName= Getter(clanType, "get_Name", Inst, typeof(string));
				_founderId= Getter(clanType, "get_FounderID", Inst, typeof(int));
				_arm= arms== null ? null : Getter(clanType, "get_Arm", Inst, arms);
				_icon= arms== null ? null : Getter(arms, "get_Ico", Inst, typeof(Texture2D));
				if (_icon== null) _arm= null;
				_view= view.GetMethod("View", Stat, null,
					new Type[]{typeof(int)}, null);
				_text= text.GetMethod("GetText", BindingFlags.Public| BindingFlags.Static,
					null, new Type[]{typeof(string)}, null);
				_shadow= widgets== null ? null : widgets.GetMethod("TextShadow",
					BindingFlags.Public| BindingFlags.Static,
					null, new Type[]{typeof(Rect), typeof(string), typeof(GUIStyle),
					typeof(GUIStyle)}, null);
				// GetMethod matches only parameters, so GetText's return type is checked here.
				_ready= _ownClan!= null && _userId!= null && _clanId!= null && _clanName!= null
					&& _founderId!= null && _view!= null && _text!= null
					&& _text.ReturnType== typeof(string);
				if (!_ready) throw new InvalidOperationException("members");
				// Styles are looked up only after every required member is bound.
				_window= Style(skins, "get_Backgound", "winMain", GUI.skin.box);
				_headBack= Style(skins, "get_Backgound", "partActive", GUIStyle.none);
				_head= Style(skins, "get_Text", "partActive", GUI.skin.label);
				_headShadow= Style(skins, "get_Text", "partActiveShadow", GUI.skin.label);
				_separator= Style(skins, "get_Separators", "black1Ver", GUIStyle.none);
				// Plain works on a copy, so the size, color and alignment set below do not change
				// the game's shared skin style.
				_heading= Plain(Style(skins, "get_Text", "normal01", GUI.skin.label));
				_heading.fontSize= 21;
				_heading.alignment= TextAnchor.MiddleCenter;
				_heading.wordWrap= true;
				_heading.normal.textColor= new Color(1f, 0.82f, 0.34f);
				_body= Plain(Style(skins, "get_Text", "mapPropertie", GUI.skin.label));
				_body.alignment= TextAnchor.UpperCenter;
				_body.wordWrap= true;
				_body.padding= new RectOffset(0, 0, 0, 0);
				_button= Style(skins, "get_Button", "green", GUI.skin.button);
			}
			catch (Exception ex)
			{
				// With _bound already set, this false is what every later Bind call returns.
				_ready= false;
				Debug.LogWarning("[CCNetcode] clan create off, the stock form is shown to clan members: "+ Inner(ex));
			}
			return _ready;
		}

		/* A copy of the style without fixed sizes, margins, overflow and offset,
		clipping its text, so wrapped text lays out inside the block. */
		private static GUIStyle Plain(GUIStyle source)
		{
			GUIStyle style= new GUIStyle(source);
			style.fixedWidth= 0f;
			style.fixedHeight= 0f;
			style.margin= new RectOffset();
			style.overflow= new RectOffset();
			style.contentOffset= Vector2.zero;
			style.clipping= TextClipping.Clip;
			return style;
		}

		private static GUIStyle Style(Type skins, string skin, string name, GUIStyle fallback)
		{
			// Each skin comes from a static parameterless getter; a missing getter, a non-GUISkin
			// result or an unknown style name all end in the fallback.
			MethodInfo getter= skins.GetMethod(skin, BindingFlags.Public| BindingFlags.NonPublic
				| BindingFlags.Static, null, Type.EmptyTypes, null);
			GUISkin theskin= getter== null ? null : getter.Invoke(null, null) as GUISkin;
			GUIStyle style= theskin== null ? null : theskin.FindStyle(name);
			if (style!= null) return style;
			Debug.LogWarning("[CCNetcode] clan create: style "+ skin+ "/"+ name+ " not found, Unity's is used");
			return fallback;
		}

		/// <summary>
		/// U+0400 to U+04FF is the Cyrillic block; null or empty text gives false.
		/// </summary>
		private static bool Cyrillic(string word)
		{
			if (word== null) return false;
			for (int i= 0; i< word.Length; i++)
				if (word[i]>= '\u0400' && word[i]<= '\u04ff') return true;
			return false;
		}

		/// <summary>
		/// Null is returned both when the getter is missing and when its return type differs, so
		/// Bind's null checks cover both cases.
		/// </summary>
		private static MethodInfo Getter(Type owner, string name, BindingFlags flags, Type result)
		{
			MethodInfo method= owner== null ? null : owner.GetMethod(name, flags, null, Type.EmptyTypes, null);
			return method!= null && method.ReturnType== result ? method : null;
		}

		/// <summary>
		/// MethodInfo.Invoke wraps thrown exceptions in TargetInvocationException; unwrapping gives
		/// the actual message for the logs.
		/// </summary>
		private static string Inner(Exception ex)
		{
			while (ex is TargetInvocationException && ex.InnerException!= null)
				ex= ex.InnerException;
			return ex.Message;
		}
	}
}
