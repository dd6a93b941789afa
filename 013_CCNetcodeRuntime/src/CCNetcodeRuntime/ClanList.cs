using System;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
	/* Answers of the clan list that name the player's own clan, and the page
	the list's rows are numbered from. An answer to a paged request that names
	the own clan again keeps the list instead of opening the own clan; every
	other answer opens it as in the stock. */
	public static class ClanList
	{
		private const BindingFlags Stat=
			BindingFlags.DeclaredOnly| BindingFlags.Public| BindingFlags.NonPublic| BindingFlags.Static;
		private const BindingFlags Inst=
			BindingFlags.Public| BindingFlags.NonPublic| BindingFlags.Instance;
		private const int MaxLines= 32;

		private static MethodInfo _ownClan, _clanId, _url;
		private static Func<int> _page;
		private static Func<bool> _searching;
		private static bool _bound;
		private static bool _ready;
		private static bool _failed;
		private static bool _pageBound;
		private static int _named;
		private static int _lines;

		/* True when the own clan may be opened as in the stock; false keeps the
		list. */
		public static bool Jump(int clan, object request)
		{
			if (clan<= 0 || !Bind()) return true;
			bool paged;
			int mine;
			object own;
			try
			{
				paged= Paged(_url.Invoke(request, null) as string);
				own= _ownClan.Invoke(null, null);
				mine= own== null ? 0 : (int)_clanId.Invoke(own, null);
			}
			catch (Exception ex)
			{
				if (!_failed)
					Debug.LogWarning("[CCNetcode] clan list: "+ Inner(ex)+
						"; the own clan opens as in the stock");
				_failed= true;
				_named= clan;
				return true;
			}
			string why= !paged ? "an answer to a request without a page"
				: mine== 0 ? "no clan before the answer"
				: mine!= clan ? "clan "+ mine+ " before the answer"
				: _named== clan ? null
				: _named== 0 ? "the first answer that names the player's clan"
				: "the last answer named clan "+ _named;
			_named= clan;
			Say(why== null
				? "a page answer keeps the list, own clan "+ clan
				: "own clan "+ clan+ " opened, "+ why);
			return why!= null;
		}

		/* The page the clans are printed with: 1 on a search and when no reader is
		bound, the page's own otherwise. */
		public static int ShownPage()
		{
			if (!_pageBound) BindPage();
			if (_page== null) return 1;
			return _searching!= null && _searching() ? 1 : _page();
		}

		private static void BindPage()
		{
			_pageBound= true;
			try
			{
				Type view= Game.Find("cf");
				MethodInfo page= view== null ? null : Getter(view, "get_SelectedPage",
					Stat, typeof(int));
				MethodInfo search= view== null ? null : Getter(view, "get_IsSearchResult",
					Stat, typeof(bool));
				if (page!= null)
					_page= (Func<int>)Delegate.CreateDelegate(typeof(Func<int>), page);
				if (search!= null)
					_searching= (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), search);
			}
			catch (Exception ex)
			{
				Debug.LogWarning("[CCNetcode] clan list: the row numbers did not bind: "+ ex.Message);
			}
			if (_page== null) Debug.LogWarning(
				"[CCNetcode] clan list off for the row numbers, the rows are numbered from 1");
			else if (_searching== null) Debug.LogWarning(
				"[CCNetcode] clan list off for the search rows, numbered from the page as in the stock");
		}

		/* True when the request's query carries a "pg" parameter. */
		internal static bool Paged(string url)
		{
			if (url== null) return false;
			string[] parts= url.Split(new char[]{'?', '&'});
			for (int i= 1; i< parts.Length; i++)
			{
				int at= parts[i].IndexOf('=');
				if ((at< 0 ? parts[i] : parts[i].Substring(0, at))== "pg") return true;
			}
			return false;
		}

		private static void Say(string line)
		{
			if (_lines>= MaxLines) return;
			_lines++;
			Debug.Log("[CCNetcode] clan list: "+ line+ (_lines== MaxLines
				? " (further clan list lines are not logged)" : ""));
		}

		private static bool Bind()
		{
			if (_bound) return _ready;
			_bound= true;
			try
			{
				Type account= Game.Find("ie");
				Type clan= Game.Find("bw");
				Type request= Game.Find("x");
				if (account== null || clan== null || request== null) throw new InvalidOperationException("types");
				_ownClan= Getter(account, "get_Clan", Stat, clan);
				_clanId= Getter(clan, "get_ClanID", Inst, typeof(int));
				_url= Getter(request, "get_Url", Inst, typeof(string));
				_ready= _ownClan!= null && _clanId!= null && _url!= null;
				if (!_ready) throw new InvalidOperationException("members");
			}
			catch (Exception ex)
			{
				_ready= false;
				Debug.LogWarning("[CCNetcode] clan list off, every answer of the clan list opens "+
					"the own clan as in the stock: "+ ex.Message);
			}
			return _ready;
		}

		private static MethodInfo Getter(Type owner, string name, BindingFlags flags, Type result)
		{
			MethodInfo method= owner== null ? null : owner.GetMethod(name, flags, null, Type.EmptyTypes, null);
			return method!= null && method.ReturnType== result ? method : null;
		}

		private static string Inner(Exception ex)
		{
			while (ex is TargetInvocationException && ex.InnerException!= null) ex= ex.InnerException;
			return ex.Message;
		}
	}
}
