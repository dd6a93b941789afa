// Stands in for the game's battle notices and its moderation: the server's refusals and kicks as notices (013 titles and keeps
// a kick's), the battle feed (013's domination marks), the players' team lines (013's team notices), the menu's kick window
// and a room's password (013's moderator rights); and for the hands' rig (013's rig guard, draw and reload hold) and the
// taunts of the taunt keys.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class MainNetworkController
{
    // A refusal or a kick (a negative return code) is shown as a notice, which 013 titles and, in a battle, keeps up: the
    // battle is left once it is closed.
    void Refused(jt e)
    {
        Debug.Log("lobby refused: " + e.get_ReturnCode() + " " + e.GetMessage());
        if (e.get_ReturnCode() >= 0) return;
        iy notice = new iy(iy.a.ERROR, LanguageManager.GetText("Error"), string.IsNullOrEmpty(e.GetMessage()) ? LanguageManager.GetText("ServerCode" + e.get_ReturnCode()) : e.GetMessage());
        NotificationWindow.Add(notice);
        CCNetcodeRuntime.Kick.Notice(notice, e.get_ReturnCode());
    }
}

public partial class NetworkManager
{
    // The battle's notices: 156 is the battle feed (1 a level, 2 a domination, 3 a revenge: data 2 over data 3), which 013
    // marks on the board and the bodies; 66 a player's team (239), 73 a zombie's state (239, 97 the infector), each a
    // "joined" line that 013 filters and rewrites (the local player turned zombie takes the zombie's hands); 106 a player
    // gone: his row, his entry and his body go.
    void Notices(int code, int actor, Hashtable data)
    {
        CombatPlayer p = null;
        if (PlayerManager.Instance != null) PlayerManager.Instance.Players.TryGetValue(actor, out p);
        if (code == 156 && data != null && (data[1] ?? data[(byte)1]) != null)
        {
            CCNetcodeRuntime.Domination.Message(Convert.ToInt32(data[1] ?? data[(byte)1]), data);
            bk.NewMessage(Named(data[2] ?? data[(byte)2]) + " " + LanguageManager.GetText("BattleFeed" + (data[1] ?? data[(byte)1])) + " " + Named(data[3] ?? data[(byte)3]));
        }
        else if (code == 73 && data != null && data.ContainsKey((byte)239)) { CCNetcodeRuntime.TeamNotice.Infection(actor, data); Joined(p, Convert.ToInt16(data[(byte)239])); ShotController.Turned(actor, data); }
        else if (code == 66 && data != null && data.ContainsKey((byte)239)) Joined(p, Convert.ToInt16(data[(byte)239]));
        else if (code == 106 && p != null)
        {
            CCNetcodeRuntime.TeamNotice.Left(Row(p));
            PlayerManager.GameScore.Rows.Remove(p.AuthID);
            PlayerManager.Instance.Players.Remove(actor);
            UnityEngine.Object.Destroy(p.gameObject);
        }
    }

    // A player on a team: his row takes it, and the chat says so unless 013 drops the line.
    static void Joined(CombatPlayer p, short team)
    {
        if (p == null) return;
        p.Team = team;
        kq row = Row(p);
        row.TeamNum = team;
        if (CCNetcodeRuntime.TeamNotice.JoinWanted(row))
            bk.NewMessage(CCNetcodeRuntime.Chat.Joined("{0} " + LanguageManager.GetText("JoinedTeam" + team), p.Name, p.AuthID));
    }

    // The name of the player of this account, else the account.
    static string Named(object account)
    {
        PlayerManager pm = PlayerManager.Instance;
        if (pm != null && pm.LocalPlayer != null && pm.LocalPlayer.AuthID == Convert.ToInt32(account)) return pm.LocalPlayer.Name;
        if (pm != null) foreach (CombatPlayer p in pm.Players.Values) if (p != null && p.AuthID == Convert.ToInt32(account)) return p.Name;
        return Convert.ToString(account);
    }

    // The player's row of the score board, by his account.
    static kq Row(CombatPlayer p)
    {
        kq row = PlayerManager.GameScore[p.AuthID];
        if (row == null) PlayerManager.GameScore.Rows[p.AuthID] = row = new kq { UserID = p.AuthID, TeamNum = p.Team, Player = p };
        return row;
    }
}

public partial class kq
{
    public int get_TeamNum() { return TeamNum; }
}

// The hands (the weapon look's container) are the rig 013's guard watches: they play the draw of a weapon taken in hand
// and hold the reload clip while the weapon reloads.
public partial class WeaponLook
{
    const string DrawClip = "WeaponChangeAnimation", ReloadClip = "reload";

    static void Clips(GameObject hands)
    {
        Animation rig = hands.AddComponent<Animation>();
        rig.AddClip(new AnimationClip { length = 0.5f }, DrawClip);
        rig.AddClip(new AnimationClip { length = 0.5f }, ReloadClip);
    }

    internal static Animation Hands(ShotController controller)
    {
        WeaponLook look = controller == null ? null : controller.GetComponentInChildren<WeaponLook>(true);
        return look == null || look.transform.parent == null ? null : CCNetcodeRuntime.AnimCache.Body(look.transform.parent);
    }

    internal static void Draw(ShotController controller)
    {
        Animation hands = Hands(controller);
        if (hands != null && CCNetcodeRuntime.AnimCache.State(hands, DrawClip) != null) CCNetcodeRuntime.Anim.PlayDraw(hands, DrawClip, PlayMode.StopAll);
    }

    internal static void HoldReload(ShotController controller, cn weapon)
    {
        CCNetcodeRuntime.ReloadDraw.Begin(Hands(controller), ReloadClip, weapon.ReloadTime / 10000000f, weapon, typeof(cn).GetMethod("get_WeaponMode"));
    }
}

public partial class ShotController
{
    const float TauntTime = 2f;
    public bool IsTaunt;
    public bool get_IsTaunt() { return IsTaunt; }

    // The taunt keys (Taunt1-3) launch the taunt of their slot.
    void Taunts()
    {
        KeyCode[] keys = { ls.cxy, ls.cxz, ls.cya };
        CombatPlayer me = GetComponent<CombatPlayer>();
        for (int slot = 0; me != null && slot < keys.Length; slot++) if (Input.GetKeyDown(keys[slot])) LaunchTaunt(slot, me.GetTauntID(slot));
    }

    // A taunt: the others are told (77), the hands are put away while its sound plays and come back after it.
    IEnumerator Taunt(int id)
    {
        IsTaunt = true;
        Debug.Log("taunt " + id);
        NetworkManager.Instance.SendTaunt(id);
        CombatPlayer me = GetComponent<CombatPlayer>();
        if (SoundManager.Instance != null && me != null) SoundManager.Instance.Play(me.Audio, "Taunt" + id, SoundManager.Mode.Play);
        Animation hands = WeaponLook.Hands(this);
        if (hands != null) hands.gameObject.SetActive(false);
        yield return new WaitForSeconds(TauntTime);
        CCNetcodeRuntime.Rig.NoteTauntReturn();
        if (hands != null) hands.gameObject.SetActive(true);
        IsTaunt = false;
    }
}

public partial class CombatPlayer
{
    // The taunt of each slot (0-2), as the join's own state gives them (96: 106).
    internal void Slots(IDictionary slots)
    {
        if (slots == null) return;
        rn = new Dictionary<int, int>();
        foreach (DictionaryEntry s in slots) rn[Convert.ToInt32(s.Key)] = Convert.ToInt32(s.Value);
    }
}

public partial class NetworkManager
{
    // A taunt, for the others to see (55 the taunt, 45 its kind).
    internal void SendTaunt(int id) { Send(77, new Hashtable { { (byte)55, id }, { (byte)45, 0 } }); }

    // A kick asked of the server (70: the player 1, the reason 9).
    internal void SendKick(Hashtable request) { Send(70, request); }
}

public partial class GameHUD
{
    bool kicking;
    int kickPick;

    // The menu's kick button, or its window in the menu's place (true).
    bool KickMenu()
    {
        if (!kicking) { if (GUILayout.Button(LanguageManager.GetText("Kick"))) kicking = true; return false; }
        KickWindow();
        return true;
    }

    // The players one may kick (the board's rows as 013 lets them by, then the others it adds), the reason list (bhx),
    // 013's reason box for an instant kick and the window's buttons (013's, dead while the list is open).
    void KickWindow()
    {
        List<string> names = new List<string>();
        List<int> ids = new List<int>();
        foreach (kq row in PlayerManager.GameScore.Rows.Values)
        {
            if (row.Player == null) continue;
            CCNetcodeRuntime.Perm.KickName(names, row.Player.Name);
            CCNetcodeRuntime.Perm.KickId(ids, row.UserID);
        }
        CCNetcodeRuntime.Perm.KickExtras(names, ids);
        GUILayout.Label(LanguageManager.GetText("Kick"));
        for (int i = 0; i < names.Count; i++) if (GUILayout.Toggle(kickPick == ids[i], names[i])) kickPick = ids[i];
        if (GUILayout.Button(LanguageManager.GetText(bki.ToString()))) bhx.ShowList = !bhx.ShowList;
        if (bhx.ShowList)
        {
            CCNetcodeRuntime.KickUi.ListShown();
            foreach (KickReason r in Enum.GetValues(typeof(KickReason))) if (GUILayout.Button(LanguageManager.GetText(r.ToString()))) { bki = r; bhx.ShowList = false; }
        }
        CCNetcodeRuntime.KickUi.ReasonField((int)bki);
        if (CCNetcodeRuntime.KickUi.Button(LanguageManager.GetText("KickPlayer"), GUI.skin.button, null) && ids.Contains(kickPick)) Kick(kickPick);
        if (CCNetcodeRuntime.KickUi.Button(LanguageManager.GetText("Back"), GUI.skin.button, null)) kicking = false;
    }

    // A guest, or anyone while a vote runs, kicks no one, unless 013 lets this reason pass; the kick carries 013's reason.
    void Kick(int id)
    {
        CombatPlayer me = PlayerManager.Instance == null ? null : PlayerManager.Instance.LocalPlayer;
        if ((voting || me == null || me.IsGuest) && !CCNetcodeRuntime.Perm.Bypass((byte)bki, voting)) { Debug.Log("kick refused: " + (voting ? "a vote runs" : "a guest")); return; }
        Hashtable request = new Hashtable { { (byte)1, id }, { (byte)9, (byte)bki } };
        CCNetcodeRuntime.KickUi.Stamp(request);
        NetworkManager.Instance.SendKick(request);
        Debug.Log("kick asked: " + id + " " + bki);
        kicking = false;
    }
}

public partial class MainNetworkController
{
    internal string Password;
}

public static partial class GUIRoomList
{
    static string locked, password = "";

    // A room with a password asks for it first, unless 013 lets the player pass.
    static void Join(MainNetworkController mn, string name, jz room)
    {
        if (room.IsPassword && CCNetcodeRuntime.Perm.PasswordPrompt(true)) { locked = name; password = ""; return; }
        mn.Password = null;
        mn.JoinRoom(name, "", false);
    }

    // The password asked (true while it is), the room joined with it.
    static bool PasswordWindow(MainNetworkController mn)
    {
        if (locked == null) return false;
        GUILayout.Label(LanguageManager.GetText("Password") + ": " + locked);
        password = GUILayout.TextField(password, 32);
        if (GUILayout.Button(LanguageManager.GetText("Join"))) { mn.Password = password; mn.JoinRoom(locked, "", false); locked = null; }
        if (GUILayout.Button(LanguageManager.GetText("Back"))) locked = null;
        return true;
    }
}
