using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SolviRa {
  /// <summary>
  /// Keeps the game's own clan screen true while it is open.
  ///
  /// The treasury is written into the game's clan objects, but only into those of the player's own clan. While the player's own clan hall
  /// is shown, the hall is reread from the server now and then, and the reply is handed to the game's OnInit if the same hall is still shown.
  /// </summary>
  internal static class ClanSync {
    const BindingFlags S = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    const BindingFlags I = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    const float Every = 60f, Gap = 15f, Patience = 20f;

    static bool bound, ready, hallOpen, soon;
    static MethodInfo ownClan, selectedClan, hub, clanId, money, setMoney, fullLoad, mainMenu, clanMenu, extraUrl, request, onInit, tag;
    static FieldInfo clans;
    static ConstructorInfo call;
    static EventInfo complete;
    static Delegate done;
    static object text;
    static string idParam;
    static float next;
    static bool ticking = true;
    static int asked;
    static float askedAt = -100f;
    // the own clan's money just before a request that can change it; int.MinValue when there is none.
    static int seen = int.MinValue;

    static bool Bind() {
      if (bound) return ready;
      bound = true;
      try {
        Assembly g = Assembly.Load("Assembly-CSharp");
        Type pData = g.GetType("cf", true), clan = g.GetType("bw", true);
        Type hallInfo = g.GetType("ip", true), ajax = g.GetType("x", true);
        ownClan = g.GetType("ie", true).GetMethod("get_Clan", S, null, Type.EmptyTypes, null);
        selectedClan = pData.GetMethod("get_SelectedClan", S, null, Type.EmptyTypes, null);
        hub = pData.GetMethod("get_Instance", S, null, Type.EmptyTypes, null);
        clans = pData.GetField("pt", I);        // may be missing; then only the own and the shown clan are written
        onInit = pData.GetMethod("OnInit", I, null, new[] { typeof(object), ajax }, null);
        clanId = clan.GetMethod("get_ClanID", I, null, Type.EmptyTypes, null);
        money = clan.GetMethod("get_Money", I, null, Type.EmptyTypes, null);
        setMoney = clan.GetMethod("set_Money", I, null, new[] { typeof(int) }, null);
        fullLoad = clan.GetMethod("get_FullLoad", I, null, Type.EmptyTypes, null);
        mainMenu = hallInfo.GetMethod("get_MainMenuSelect", S, null, Type.EmptyTypes, null);
        clanMenu = hallInfo.GetMethod("get_ClanMenuSelect", S, null, Type.EmptyTypes, null);
        extraUrl = g.GetType("mp", true).GetMethod("get_CLAN_GET_EXTRA_URL", S, null, Type.EmptyTypes, null);
        request = g.GetType("Ajax", true).GetMethod("Request", S, null, new[] { ajax }, null);
        tag = ajax.GetMethod("get_Tag", I, null, Type.EmptyTypes, null);
        Type place = ajax.GetNestedType("a", BindingFlags.Public | BindingFlags.NonPublic);
        call = ajax.GetConstructor(I, null, new[] { typeof(string), typeof(bool), typeof(object), place }, null);
        complete = ajax.GetEvent("OnComplete", I);
        text = Enum.Parse(place, "Text");
        idParam = g.GetType("扸", true).GetField("悟", S).GetValue(null) as string;
        done = Delegate.CreateDelegate(complete.EventHandlerType, typeof(ClanSync).GetMethod("Done", S));
        ready = ownClan != null && selectedClan != null && hub != null && onInit != null && clanId != null && clanId.ReturnType == typeof(int)
          && money != null && money.ReturnType == typeof(int) && setMoney != null && fullLoad != null && fullLoad.ReturnType == typeof(bool)
          && mainMenu != null && clanMenu != null && extraUrl != null && extraUrl.ReturnType == typeof(string) && request != null
          && call != null && tag != null && !string.IsNullOrEmpty(idParam)
          && (clans == null || typeof(IDictionary).IsAssignableFrom(clans.FieldType));
        if (!ready) Debug.LogWarning("[DailyQuests] Clan hall sync off: a game member is missing.");
      } catch (Exception e) {
        ready = false;
        Debug.LogWarning("[DailyQuests] Clan hall sync off: " + e.GetType().Name + " " + e.Message);
      }
      return ready;
    }

    static int Id(object clan) { return clan == null ? 0 : (int)clanId.Invoke(clan, null); }

    static void Set(object clan, int id, int sum) {
      if (clan != null && Id(clan) == id && (int)money.Invoke(clan, null) != sum) setMoney.Invoke(clan, new object[] { sum });
    }

    /// <summary>
    /// Remembers the own clan's money just before a request that can change it, so <see cref="Treasury"/> can tell whether the game has
    /// changed it since. Errors while reading leave nothing remembered.
    /// </summary>
    internal static void Mark() {
      seen = int.MinValue;
      if (!Bind()) return;
      try {
        object own = ownClan.Invoke(null, null);
        if (own != null) seen = (int)money.Invoke(own, null);
      } catch (Exception) {
      }
    }

    /// <summary>Copies the treasury into the game's clan objects of the same clan.</summary>
    internal static void Treasury(ClanState s) {
      int before = seen;
      seen = int.MinValue;
      if (s == null || !s.inClan || s.clan_id <= 0 || s.treasury < 0 || !Bind()) return;
      try {
        object own = ownClan.Invoke(null, null);
        // The game changed the money since Mark: its value is the newer one.
        if (own != null && before != int.MinValue && Id(own) == s.clan_id && (int)money.Invoke(own, null) != before) return;
        Set(ownClan.Invoke(null, null), s.clan_id, s.treasury);       // whenever you are in the clan, even if another clan's page is open
        Set(selectedClan.Invoke(null, null), s.clan_id, s.treasury);  // the clan the page is showing; only written if it is the same clan
        object hall = clans == null ? null : clans.GetValue(hub.Invoke(null, null));  // the game's clans by id
        IDictionary zoo = hall as IDictionary;
        if (zoo != null && zoo.Contains(s.clan_id)) Set(zoo[s.clan_id], s.clan_id, s.treasury);
      } catch (Exception e) {
        Debug.LogWarning("[DailyQuests] Clan treasury sync failed: " + Inner(e));
      }
    }

    /// <summary>
    /// While the player's own clan hall is shown, asks the server for the hall's data every minute and hands the reply to the game's OnInit.
    /// Stops for good after an error.
    /// </summary>
    internal static void Tick(float now, bool lobby) {
      if (!lobby) { hallOpen = false; return; }
      if (!ticking || !Bind()) return;
      try {
        int id;
        if (!OwnHall(out id)) { hallOpen = false; return; }
        if (!hallOpen) { hallOpen = true; next = soon ? now : Math.Max(now, askedAt + Gap); }
        if (now < next || (now - askedAt < Patience && asked != 0)) return;
        next = now + Every;
        asked = id;
        askedAt = now;
        soon = false;
        object req = call.Invoke(new object[] { extraUrl.Invoke(null, null) + idParam + id, false, id, text });
        complete.AddEventHandler(req, done);
        request.Invoke(null, new[] { req });
      } catch (Exception e) {
        ticking = false;
        asked = 0;
        Debug.LogWarning("[DailyQuests] Clan hall reread off: " + Inner(e));
      }
    }

    /// <summary>Makes the next reread ask as soon as the own clan hall is shown.</summary>
    internal static void Soon() { next = 0f; soon = true; }

    static bool OwnHall(out int id) {
      id = 0;
      if (Convert.ToString(mainMenu.Invoke(null, null)) != "Clan" || Convert.ToString(clanMenu.Invoke(null, null)) != "Hall") return false;
      object own = ownClan.Invoke(null, null), page = selectedClan.Invoke(null, null);
      id = Id(own);
      return id > 0 && Id(page) == id && (bool)fullLoad.Invoke(page, null);
    }

    static void Done(object reply, object source) {
      try {
        object raw = tag.Invoke(source, null);
        int id = raw is int ? (int)raw : 0;
        if (id == asked) asked = 0;
        object own = ownClan.Invoke(null, null), page = selectedClan.Invoke(null, null);
        if (id <= 0 || Id(own) != id || Id(page) != id) return;
        onInit.Invoke(hub.Invoke(null, null), new[] { reply, source });
      } catch (Exception e) {
        Debug.LogWarning("[DailyQuests] Clan hall reread failed: " + Inner(e));
      }
    }

    static string Inner(Exception e) {
      while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
      return e.GetType().Name + " " + e.Message;
    }
  }
}
