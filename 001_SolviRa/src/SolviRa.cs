using System;
using UnityEngine;

namespace SolviRa {
[Serializable] public sealed class TaskData {
    public int slot; public int revision; public int goal; public int progress;
    public int reward_kb; public int reward_xp;
    public string id; public string title; public string description;
    public string metric; public string reward_item; public string reward_item_ref;
    public string bonus_item; public string bonus_item_ref;
    public bool done; public bool claimed;
}
[Serializable] public sealed class State {
    public bool result; public bool test_only; public bool weekly_claimed;
    public string version; public string day; public string week; public string error;
    public int uid; public int server_time; public int ends;
    public int weekly_progress; public int weekly_goal; public int weekly_kb; public int weekly_xp;
    public int wallet_kb; public int wallet_xp; public int reroll_cost; public int rerolls_left;
    public int completed; public int pending_claims;
    public TaskData[] tasks;
    public EventData @event;
}
[Serializable] public sealed class EventData {
    public string id = ""; public string title = ""; public string start = ""; public string end = "";
    public int progress; public int goal; public int penalty_days;
    public int item_days = -1;
    public string item_name = ""; public string item_ref = ""; public string description = "";
    public int reward_kb; public int reward_xp;
    public bool done; public bool rewarded; public bool paid_elsewhere; public bool penalty;
    public bool claimable; public string claim_until = ""; public bool claimed;
}
[Serializable] public sealed class Ticket {
    public bool result; public string ticket; public string error; public int expires_in; public int uid;
}
[Serializable] public sealed class Request {
    public string action = "state"; public string ticket = "~"; public string sid = "~";
    public string request_id = ""; public string day = ""; public int slot = -1;
    public int revision = -1; public int expected_price = -1;
}
}
