// Stands in for the game's battle HUD pieces over the team window and the room's state they draw: the round's clock (the
// round's start, 95 of the room's state 84 and of a new round 91, on the server's clock, and the time limit of the room
// joined), the teams' scores (87 of the board: team -> its points 67) and the control points' states (index 61, state 59:
// 0 free, 1 being taken, 2 held; progress 58, owner 60); a remote body's weapon and wear, as 013's warm-up stocks them; the
// launcher shots a player has in flight; the game's prompt for a locked room.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class RoomSettings
{
    // The round's start on the network clock (TimeManager's): the room's start less the lead of the connection's synced
    // server time over that clock; before the first sync, now.
    public long get_StartTime()
    {
        long local = TimeManager.Instance != null ? TimeManager.Instance.NetworkTime : 0, server = js.ServerTime();
        return server > 0 ? StartTime - server + local : local;
    }
}

public partial class js
{
    internal static long ServerTime() { return Connection != null && Connection.cjn != null && Connection.cjn.zz != null ? Connection.cjn.zz.get_ServerTimeInMilliSeconds() : 0; }
}

public partial class PlayerManager
{
    internal readonly SortedDictionary<int, Hashtable> PointStates = new SortedDictionary<int, Hashtable>();

    // The round's start (95) and the joined room's time limit.
    internal void Round(Hashtable data)
    {
        RoomSettings.StartTime = Convert.ToInt64(data[(byte)95]);
        Hashtable room = MainNetworkController.Instance == null ? null : MainNetworkController.Instance.JoinedSettings;
        if (room != null && room["time_limit"] != null) RoomSettings.TimeLimit = Convert.ToInt32(room["time_limit"]);
    }

    // The teams' scores of the board (87: team -> its points 67).
    static void TeamScores(Hashtable payload)
    {
        Hashtable teams = payload[(byte)87] as Hashtable;
        if (teams == null) return;
        foreach (DictionaryEntry t in teams)
        {
            int team = Convert.ToInt32(t.Key);
            if (team >= 1 && team <= 2 && t.Value is Hashtable) GameScore.Teams[team - 1].Score = Convert.ToInt32(((Hashtable)t.Value)[(byte)67] ?? 0);
        }
    }
}

public partial class GameHUD
{
    // The round's time left (m:ss) at the top's centre.
    public void DrawUpTimer()
    {
        RoomSettings room = PlayerManager.Instance.RoomSettings;
        long left = Math.Max(0L, room.get_StartTime() + room.TimeLimit * 60000L - Now());
        GUI.Label(new Rect(Screen.width / 2 - 20, 7f, 40f, 20f), left / 60000 + ":" + (left / 1000 % 60).ToString("00"));
    }

    // The teams' scores beside it: the first team's on its left, the second's on its right.
    public void DrawUpTeamScores()
    {
        GUI.Label(new Rect(Screen.width / 2 - 70, 7f, 40f, 20f), PlayerManager.GameScore.Teams[0].Score.ToString());
        GUI.Label(new Rect(Screen.width / 2 + 30, 7f, 40f, 20f), PlayerManager.GameScore.Teams[1].Score.ToString());
    }

    // Under them a line a control point: its letter, its owner (a team, or none) and, while it is being taken, how far.
    public void DrawPointStates()
    {
        float y = 30f;
        foreach (KeyValuePair<int, Hashtable> p in PlayerManager.Instance.PointStates)
        {
            int state = Convert.ToInt32(p.Value[(byte)59]), owner = Convert.ToInt32(p.Value[(byte)60]);
            string text = (char)('A' + p.Key - 1) + " " + (owner > 0 ? LanguageManager.GetText("Team" + owner) : "-") + (state == 1 ? " " + Convert.ToInt32(p.Value[(byte)58]) + "%" : "");
            GUI.Label(new Rect(Screen.width / 2 - 60, y, 120f, 20f), text);
            y += 20f;
        }
    }
}

public partial class CombatPlayer
{
    readonly Dictionary<long, int> items = new Dictionary<long, int>();

    // His weapon in hand, where none is yet: his first slot's, with its model (a blank placeholder of its name).
    public void InitEnemyWeapon()
    {
        WeaponController hand = GetComponent<WeaponController>();
        if (hand != null && hand.CurrentWeapon != null) return;
        Hold(0, 0);
        cn weapon = GetComponent<WeaponController>().CurrentWeapon;
        GameObject model = new GameObject(string.IsNullOrEmpty(weapon.SystemName) ? weapon.Type.ToString() : weapon.SystemName);
        model.transform.SetParent(transform, false);
        model.transform.localPosition = new Vector3(0.3f, 1.3f, 0.4f);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { subMeshCount = 1, bounds = new Bounds(Vector3.zero, new Vector3(0.1f, 0.2f, 0.8f)) };
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Diffuse"));
        weapon.Transform = model.transform;
    }

    // His wear: his body's skin (a blank placeholder of his team's look), put on once; the stand-in has one look for every
    // mode, so the caller's choice of the local look and a forced one change nothing.
    public void InitWear(bool local, bool force)
    {
        if (transform.Find("Wear") != null) return;
        GameObject wear = new GameObject("Wear");
        wear.transform.SetParent(transform, false);
        wear.AddComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(Shader.Find("Diffuse")) { name = "wear_team" + Team };
    }

    // His launcher shots in flight, by their time stamp: a rocket is one while it flies, and its landing takes it off.
    internal void RegisterItem(long timeStamp) { int n; items.TryGetValue(timeStamp, out n); items[timeStamp] = n + 1; }

    public void UnregisterItem(long timeStamp)
    {
        int n;
        if (!items.TryGetValue(timeStamp, out n)) return;
        if (n > 1) items[timeStamp] = n - 1; else items.Remove(timeStamp);
    }

}

public partial class MainNetworkController
{
    // The game's prompt for a locked room (a room of the list): the battle list asks its password.
    public void OnJoinRoom(object data)
    {
        jz room = data as jz;
        if (room == null) return;
        ip.MainMenuSelect = ip.a.Fight;
        GUIRoomList.Ask(this, room);
    }
}

public static partial class GUIRoomList
{
    internal static void Ask(MainNetworkController mn, jz room) { Join(mn, room.Name, room); }
}
