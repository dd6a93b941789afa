// Stands in for the game's battle pieces that other players, the camera and the battle HUD hang on: another player's
// events (his moves to his interpolation, his animation key to 013's stance check, his weapon change into his hand, his
// spawn and his death), the score board's rows (013's TAB board reads the damage in them), the kick vote; the look
// through the killer's eyes while the local player is dead; the HUD's own drawing (013's console, the team window or
// 013's menu or board in its place, the ESC menu, the TAB board with its rows, emblems and voice controls, the mute-all
// button of the voice part, the vote window with 013's vote timer) and its keys (M the team window, Escape the menu).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class NetworkManager
{
    // After the game's own handling: the board (90, and 88 in the room's state 84), the kick vote (70), the local player's
    // killer and a dead player's row (95), a team told (66: 239); then another player's move (99: position 1-3), animation
    // key (77: 59, or 1 as the game sends it; 9 is a jump, in the air), weapon (98: slot 78 from 1), spawn (100: place 237,
    // team 239, health 100; his spawn time; his pose and his body stand again) and death (95: victim 94; his body falls
    // away from his killer, 013's scripted death).
    void Others(int code, int actor, Hashtable data)
    {
        PlayerManager pm = PlayerManager.Instance;
        if (pm == null || data == null) return;
        if (code == 90 || code == 84 && data[(byte)88] is Hashtable) pm.Board(code == 90 ? data : (Hashtable)data[(byte)88]);
        else if (code == 70 && GameHUD.Instance != null) GameHUD.Instance.Vote(data);
        int victim = code == 95 ? Convert.ToInt32(data[(byte)94] ?? -1) : actor, by = actor;
        if (code == 95 && pm.LocalPlayer != null && victim == pm.LocalPlayer.playerID) pm.Killer = actor;
        actor = victim;
        CombatPlayer p = pm.Actor(actor);
        kq row = p == null ? null : PlayerManager.GameScore[p.AuthID];
        if (code == 95 && row != null) row.IsDead = true;
        if (code == 100 && row != null && p == pm.LocalPlayer) row.IsDead = false;   // 013 clears the others' rows, not his own
        if (code == 66) CCNetcodeRuntime.TeamPick.SideTold(pm, actor);
        if ((code == 84 || code == 91) && data.ContainsKey((byte)95)) pm.Round(data);   // the round's start
        if (p == null || p == pm.LocalPlayer) return;
        if (code == 99 && data.ContainsKey((byte)1)) p.GetComponent<NetworkTransformInterpolation>().Arrived(At(data), TimeManager.Instance != null ? TimeManager.Instance.NetworkTime : 0);
        else if (code == 77 && p.PlayerRemote != null && (data.ContainsKey((byte)59) || data.ContainsKey((byte)1)))
        {
            p.PlayerRemote.Key = Convert.ToByte(data[(byte)59] ?? data[(byte)1]);
            p.PlayerRemote.State = (byte)(p.PlayerRemote.Key == 9 ? 4 : 0);
        }
        else if (code == 98) p.Hold(Convert.ToInt32(data[(byte)78] ?? 1) - 1, Convert.ToByte(data[(byte)89] ?? 0));
        else if (code == 95)
        {
            p.IsDead = true;
            CombatPlayer killer = pm.Actor(by);
            p.GetComponent<ScriptedDeathAnimation>().BeginDeathSequence(p.transform.position - (killer == null ? p.transform.position : killer.transform.position));
        }
        else if (code == 100 && data[(byte)237] is Hashtable)
        {
            p.IsDead = false;
            p.SpawnTime = TimeManager.Instance != null ? TimeManager.Instance.NetworkTime : 0;
            foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true)) r.enabled = true;   // his body shown
            p.Team = Convert.ToInt16(data[(byte)239] ?? p.Team);
            p.Health = Convert.ToInt32(data[(byte)100] ?? p.Health);
            p.transform.position = At((Hashtable)data[(byte)237]);
            p.transform.Find("Bip01 Pelvis").localRotation = Quaternion.identity;
            p.GetComponent<ActorAnimator>().Ressurrect();
            p.GetComponent<NetworkTransformInterpolation>().Push(p.transform.position, TimeManager.Instance != null ? TimeManager.Instance.NetworkTime : 0);
        }
    }

    internal static Vector3 At(Hashtable h) { return new Vector3(Convert.ToSingle(h[(byte)1]), Convert.ToSingle(h[(byte)2]), Convert.ToSingle(h[(byte)3])); }

    internal void SendVote(int target, bool yes) { Hashtable h = new Hashtable(); h[(byte)1] = target; h[(byte)2] = yes; Send(70, h); }
}

public partial class PlayerManager
{
    internal int Killer = -1;

    // The board (88: by actor, team 239, kills 69, deaths 68, points 67; 013 reads the damage, 247): one score row a player,
    // by his account id; a row keeps its dead mark until 013 sees him alive (the local player's, until his spawn).
    internal void Board(Hashtable payload)
    {
        CCNetcodeRuntime.Tab.OnScorePayload(payload);
        TeamScores(payload);   // the teams' scores (87)
        Hashtable rows = payload[(byte)88] as Hashtable;
        if (rows == null) return;
        Dictionary<int, kq> old = new Dictionary<int, kq>(GameScore.Rows);
        GameScore.Rows.Clear();
        foreach (DictionaryEntry e in rows)
        {
            CombatPlayer p = Actor(Convert.ToInt32(e.Key));
            Hashtable s = e.Value as Hashtable;
            if (p == null || s == null) continue;
            kq was;
            bool kept = old.TryGetValue(p.AuthID, out was);
            GameScore.Rows[p.AuthID] = new kq { UserID = p.AuthID, Player = p, TeamNum = Convert.ToInt32(s[(byte)239] ?? -1), Kills = Convert.ToInt32(s[(byte)69] ?? 0),
                Deaths = Convert.ToInt32(s[(byte)68] ?? 0), Point = Convert.ToInt32(s[(byte)67] ?? 0), IsDead = kept && was.IsDead, cov = kept && was.cov, cou = kept && was.cou };
        }
    }

    internal CombatPlayer Actor(int id)
    {
        CombatPlayer p;
        return LocalPlayer != null && LocalPlayer.playerID == id ? LocalPlayer : Players.TryGetValue(id, out p) ? p : null;
    }
}

public partial class kq
{
    public int Kills, Deaths;
    internal CombatPlayer Player;
}

public partial class CombatPlayer
{
    internal int Arm;

    // His state as the room tells it: name 242, account 241 and clan emblem 5 in his profile (96), his weapon blocks by slot
    // (94 in it), his team (239).
    internal void FromState(Hashtable state)
    {
        Hashtable profile = state[(byte)96] as Hashtable;
        if (state.ContainsKey((byte)239)) Team = Convert.ToInt16(state[(byte)239]);
        if (profile == null) return;
        Name = profile[(byte)242] as string ?? Name;
        AuthID = Convert.ToInt32(profile[(byte)241] ?? AuthID);
        Arm = Convert.ToInt32(profile[(byte)5] ?? Arm);
        IDictionary arms = profile[(byte)94] as IDictionary;
        if (arms != null) foreach (DictionaryEntry w in arms) WeaponInfo[Convert.ToInt32(w.Key)] = w.Value;
    }

    // The weapon of the slot in his hand: built from its block where the room told it, else of the type alone.
    internal void Hold(int slot, byte type)
    {
        WeaponController hand = GetComponent<WeaponController>();
        if (hand == null) hand = gameObject.AddComponent<WeaponController>();
        Hashtable b = WeaponInfo[slot] as Hashtable;
        hand.CurrentWeapon = b == null ? new cn { Index = slot, Type = (mm)type }
            : new cn(slot, b) { Type = (mm)Convert.ToByte(b[(byte)98] ?? type), SystemName = b[(byte)99] as string ?? "" };
    }
}

// Another player's animation key and in-air state, as stored: 013 clears a moving key on a body that stands still, and the
// in-air bit on one that stays level.
public partial class PlayerRemote
{
    public byte Key, State;

    void Update()
    {
        CombatPlayer player = GetComponent<CombatPlayer>();
        if (player == null) return;
        Key = CCNetcodeRuntime.Stance.RemoteKey(player, Key);
        State = CCNetcodeRuntime.Stance.RemoteState(player, State);
    }
}

// A state of a remote player off the wire: kept, and its age handed to 013, which sets how far back he is drawn.
public partial class NetworkTransformInterpolation
{
    internal void Arrived(Vector3 position, long stamp)
    {
        Push(position, stamp);
        CCNetcodeRuntime.Interp.OnSnapshot(this, cfm[0]);
    }
}

// An emblem's picture by its id.
public partial class by
{
    public static Texture2D GetTexture(int id)
    {
        foreach (bx arm in Arms) if (arm.ArmID == id) return arm.Ico;
        return null;
    }
}

public partial class GameHUD
{
    bool lookedDead;
    int voteTarget;
    string voteBy = "", voteWhom = "";
    int voteYes, voteNo;
    long voteStart;
    bool voting, voted;

    static long Now() { return TimeManager.Instance != null ? TimeManager.Instance.NetworkTime : 0; }

    // A battle starts with its menu and team window shut.
    void Start() { IsShowMenu = ShowSelectTeam = false; }

    // Escape opens and closes the menu; in a team mode a player without a team gets the team window, and M opens and closes
    // it. Killed, the local player looks through his killer's eyes (where the killer is known), and through his own again once
    // alive.
    void LateUpdate()
    {
        PlayerManager pm = PlayerManager.Instance;
        CombatPlayer me = pm == null ? null : pm.LocalPlayer;
        if (me == null) return;
        if (Input.GetKeyDown(KeyCode.Escape) && !CCNetcodeRuntime.KickUi.TextEntry()) IsShowMenu = !IsShowMenu;
        bool teams = CCNetcodeRuntime.TeamPick.TeamChange((int)pm.RoomSettings.GameMode);
        if (InRoom && teams && me.Team < 0) ShowSelectTeam = true;
        else if (teams && CCNetcodeRuntime.TeamPick.OpenKey(Input.GetKeyDown(KeyCode.M), this)) ShowSelectTeam = !ShowSelectTeam;
        if (me.IsDead == lookedDead) return;
        lookedDead = me.IsDead;
        CombatPlayer killer;
        Camera eye = !me.IsDead ? me.Camera : pm.Players.TryGetValue(pm.Killer, out killer) && killer.PlayerRemote != null ? killer.PlayerRemote.TPSCamera : null;
        if (eye != null && eye != pm.ActiveCamera) pm.CameraSwitch(eye);
    }

    // The console; the team window (or 013's menu or board in its place), the menu or, while Tab is held (told to 013's chat,
    // which holds it off while a line is written), the board; the vote.
    void OnGUI()
    {
        cy.ShowDebug(Event.current);
        if (PlayerManager.Instance == null || PlayerManager.Instance.LocalPlayer == null) return;
        bool tab = CCNetcodeRuntime.Chat.TabHeld(Input.GetKey(ls.cxx));
        if (ShowSelectTeam) { if (!CCNetcodeRuntime.TeamPick.Draw(this)) TeamWindow(); }
        else if (IsShowMenu) { ShowCursor(); DrawMenu(); }
        else if (tab) DrawScore();
        VoteWindow();
    }

    // One button a team, while it has a seat (013 lifts the limit for a moderator); the pick goes to the server.
    void TeamWindow()
    {
        PlayerManager pm = PlayerManager.Instance;
        Hashtable room = MainNetworkController.Instance == null ? null : MainNetworkController.Instance.JoinedSettings;
        int limit = CCNetcodeRuntime.TeamPick.SeatLimit((Convert.ToInt32(room == null ? 10 : room["max_users"] ?? 10) + 1) / 2);
        GUILayout.BeginArea(new Rect(Screen.width / 2 - 150, Screen.height / 2 - 60, 300, 120));
        GUILayout.Label(LanguageManager.GetText("SelectTeam"));
        for (short team = 1; team <= 2; team++)
        {
            GUI.enabled = team == pm.LocalPlayer.Team || PlayerManager.GameScore.GetTeamCount(team) < limit;
            if (GUILayout.Button(LanguageManager.GetText("Team" + team))) PickTeam(pm, team);
        }
        GUI.enabled = true;
        GUILayout.EndArea();
    }

    void PickTeam(PlayerManager pm, short team)
    {
        jb.Team = pm.LocalPlayer.Team = team;
        ShowSelectTeam = false;
        NetworkManager.Instance.SendTeamSelection(team);
        CCNetcodeRuntime.TeamPick.SideTold(pm, pm.LocalPlayer.playerID);
    }

    // The board: a list a team side by side (one in a mode without teams), its rows by 013's order, each with the clan
    // emblem, the nick (013's label, its click opens the row menu) with the mark of a player who dominates the local one
    // (nemesis) or whom he dominates (victim), as 013 flags the row, the voice controls, kills, deaths and score; under the
    // lists the mute-all button.
    void DrawBoard()
    {
        PlayerManager pm = PlayerManager.Instance;
        bool teams = CCNetcodeRuntime.TeamPick.TeamChange((int)pm.RoomSettings.GameMode);
        float width = teams ? Screen.width / 2 - 20 : 640;
        foreach (int team in teams ? new[] { 1, 2 } : new[] { 0 })
        {
            GUILayout.BeginArea(new Rect(teams ? 10 + (team - 1) * (width + 20) : Screen.width / 2 - 320, 60, width, Screen.height - 160));
            GUILayout.BeginHorizontal();
            GUILayout.Label(LanguageManager.GetText("Name"), GUILayout.Width(250f));
            GUILayout.Label(LanguageManager.GetText("Kills"), GUILayout.Width(60f));
            GUILayout.Label(LanguageManager.GetText("Deaths"), GUILayout.Width(60f));
            GUILayout.Label(CCNetcodeRuntime.Tab.ScoreHeader(LanguageManager.GetText("Score")));
            GUILayout.EndHorizontal();
            CCNetcodeRuntime.Score.Begin(team, 0f);
            foreach (kq row in PlayerManager.GameScore.Rows.Values.Where(r => !teams || r.TeamNum == team).OrderByDescending(CCNetcodeRuntime.Tab.SortValue).ToList())
            {
                bool dead = CCNetcodeRuntime.Score.IsDead(row, row.UserID);
                GUILayout.BeginHorizontal();
                GUILayout.Label(row.Player.Arm > 0 ? CCNetcodeRuntime.Tab.Emblem(row.Player.Arm) : null, GUILayout.Width(20f));
                CCNetcodeRuntime.Tab.NickLabel(row.Player.Name, GUI.skin.label, new[] { GUILayout.Width(226f) }, 226f, row.cou, row.cov, 0, row.UserID);
                Rect nick = GUILayoutUtility.GetLastRect();
                CCNetcodeRuntime.Tab.VoiceControls(row.UserID, row.Player.Name, nick);
                if (row.cou || row.cov) GUI.Label(new Rect(nick.xMax - 25f, nick.y, 25f, nick.height), LanguageManager.GetText(row.cov ? "Nemesis" : "Victim"));
                GUILayout.Label(CCNetcodeRuntime.Tab.Num(row.Kills), GUILayout.Width(60f));
                GUILayout.Label(CCNetcodeRuntime.Tab.Num(row.Deaths), GUILayout.Width(60f));
                GUILayout.Label(CCNetcodeRuntime.Tab.ScoreCell(row.Point, row.UserID));
                if (dead) GUILayout.Label(LanguageManager.GetText("Dead"));
                GUILayout.EndHorizontal();
            }
            CCNetcodeRuntime.Score.End();
            GUILayout.EndArea();
        }
        Type voice = CCNetcodeRuntime.Game.Foreign("CCVoice.TabControls", "CCVoice.Runtime");
        if (voice != null) voice.GetMethod("DrawGlobalMuteAllAt").Invoke(null, new object[] { new Rect(10, Screen.height - 100, Screen.width - 20, 42) });
    }

    // A kick vote (70): its start (reason 9, starter 10, the one to kick 11, the time gone 12), its counts (yes 6, no 7),
    // its end (2: kicked or not).
    internal void Vote(Hashtable data)
    {
        if (data[(byte)2] is bool) { Debug.Log("kick vote over: " + voteWhom + ((bool)data[(byte)2] ? " kicked" : " stays")); voting = false; return; }
        voteTarget = Convert.ToInt32(data[(byte)1] ?? voteTarget);
        voteYes = Convert.ToInt32(data[(byte)6] ?? voteYes);
        voteNo = Convert.ToInt32(data[(byte)7] ?? voteNo);
        if (!data.ContainsKey((byte)9)) return;
        voting = true;
        voteStart = CCNetcodeRuntime.VoteTimer.Start(Now(), data);
        voteBy = data[(byte)10] as string ?? "";
        voteWhom = data[(byte)11] as string ?? "";
        voted = PlayerManager.Instance != null && PlayerManager.Instance.LocalPlayer != null && voteBy == PlayerManager.Instance.LocalPlayer.Name;
    }

    void VoteWindow()
    {
        if (!voting) return;
        CombatPlayer me = PlayerManager.Instance.LocalPlayer;
        GUILayout.BeginArea(new Rect(10, Screen.height / 2 - 80, 280, 160));
        GUILayout.Label(LanguageManager.GetText("KickVote") + ": " + voteWhom + " (" + voteBy + ")");
        GUILayout.Label(CCNetcodeRuntime.VoteTimer.Text(LanguageManager.GetText("Voting time left:") + " {0}", Math.Max(0L, 30000L - (Now() - voteStart))));
        GUILayout.Label(LanguageManager.GetText("Yes") + " " + voteYes + " / " + LanguageManager.GetText("No") + " " + voteNo);
        if (!voted && me.AuthID != voteTarget)
        {
            if (GUILayout.Button(LanguageManager.GetText("Yes"))) { voted = true; NetworkManager.Instance.SendVote(voteTarget, true); }
            if (GUILayout.Button(LanguageManager.GetText("No"))) { voted = true; NetworkManager.Instance.SendVote(voteTarget, false); }
        }
        GUILayout.EndArea();
    }
}
