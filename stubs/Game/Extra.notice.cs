// Stands in for the game's battle notices and its moderation: the server's refusals and kicks as notices (013 titles and keeps
// a kick's), the battle feed (013's domination marks), the players' team lines (013's team notices).
using System;
using System.Collections;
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
    // "joined" line that 013 filters and rewrites; 106 a player gone, his row forgotten.
    void Notices(int code, int actor, Hashtable data)
    {
        CombatPlayer p = null;
        if (PlayerManager.Instance != null) PlayerManager.Instance.Players.TryGetValue(actor, out p);
        if (code == 156 && data != null && (data[1] ?? data[(byte)1]) != null)
        {
            CCNetcodeRuntime.Domination.Message(Convert.ToInt32(data[1] ?? data[(byte)1]), data);
            bk.NewMessage(Named(data[2] ?? data[(byte)2]) + " " + LanguageManager.GetText("BattleFeed" + (data[1] ?? data[(byte)1])) + " " + Named(data[3] ?? data[(byte)3]));
        }
        else if (code == 73 && data != null && data.ContainsKey((byte)239)) { CCNetcodeRuntime.TeamNotice.Infection(actor, data); Joined(p, Convert.ToInt16(data[(byte)239])); }
        else if (code == 66 && data != null && data.ContainsKey((byte)239)) Joined(p, Convert.ToInt16(data[(byte)239]));
        else if (code == 106 && p != null) CCNetcodeRuntime.TeamNotice.Left(Row(p));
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
        if (row == null) PlayerManager.GameScore.Rows[p.AuthID] = row = new kq { UserID = p.AuthID, TeamNum = p.Team };
        return row;
    }
}

public partial class kq
{
    public int get_TeamNum() { return TeamNum; }
}
