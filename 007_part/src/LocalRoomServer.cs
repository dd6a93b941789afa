/*
 * Drives the objective, kick-vote and configuration side of a Unity-hosted room server built on
 * LiteNetLib. Each room tick moves capture-the-flag and capture-point state forward at most once
 * per 100 ms of server time, awards score and rewards, and sends flag and point tables to room
 * members. Kick votes gather player and scheduled bot ballots until a timeout or until enough
 * ballots are in, then may exclude the target. Set and item bonus definitions loaded from
 * pipe-delimited files are matched against the items in a player's state JSON and summed into one
 * bonus. Start reads command-line arguments, loads every map with its rooms, then opens the
 * listener and master server and initialises bots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using LiteNetLib;
using LiteNetLib.Layers;
using LiteNetLib.Utils;
using UnityEngine;

public partial class LocalRoomServer : MonoBehaviour, INetEventListener
{
	/// <summary>
	/// Rebuilds flags and points from the room map's stand lists. Flags are built only when both
	/// team stands exist; otherwise r.Flags keeps its old value, so a null value makes
	/// TickObjectives call this again on each tick.
	/// </summary>
	void ResetObjectives(Room r)
	{
		r.Obj[1] = r.Obj[2] = 0;
		float[][] st = r.M.Flags;
		List<float[]> pt = r.M.Points;
		if (r.Ctf && st[1] != null && st[2] != null)
		{
			// Three slots let team numbers 1 and 2 index the array directly; slot 0 stays null.
			r.Flags = new Flag[3];
			// The home coordinates HX/HY/HZ copy the stand position, and every later return to
			// home resets X/Y/Z from them.
			for (short i = 1; i <= 2; i++)
				r.Flags[i] = new Flag { Team = i, X = st[i][0], Y = st[i][1], Z = st[i][2],
					HX = st[i][0], HY = st[i][1], HZ = st[i][2] };
		}
		if (r.Cp && pt.Count > 0)
		{
			r.Points = new CPoint[pt.Count];
			// Point indexes are 1-based: the first map point becomes point 1.
			for (int i = 0; i < pt.Count; i++)
				r.Points[i] = new CPoint { Index = (short)(i + 1), X = pt[i][0], Y = pt[i][1], Z = pt[i][2] };
		}
	}

	static Hashtable Pos(float x, float y, float z)
	{
		Hashtable h = new Hashtable();
		h[(byte)1] = x;
		h[(byte)2] = y;
		h[(byte)3] = z;
		h[(byte)7] = 0f;
		return h;
	}

	static Hashtable FlagTable(Flag f)
	{
		Hashtable h = new Hashtable();
		h[(byte)64] = f.Team;
		h[(byte)65] = Pos(f.X, f.Y, f.Z);
		h[(byte)62] = f.State;
		h[(byte)63] = f.Bearer;
		return h;
	}

	static Hashtable PointTable(CPoint c)
	{
		Hashtable h = new Hashtable();
		h[(byte)61] = c.Index;
		h[(byte)59] = c.State;
		// Progress is clamped before the byte cast, so 104 is sent as 100 and a negative value as
		// 0 instead of wrapping.
		h[(byte)58] = (byte)Math.Max(0, Math.Min(100, c.Progress));
		h[(byte)60] = c.Owner;
		return h;
	}

	/// <summary>
	/// Sends one shared table to every member on reliable ordered channel 0. TickObjectives uses
	/// code 0 when an enemy takes the flag, 1 on capture, 2 when the bearer is lost, 3 when the
	/// owning team returns it and 4 when it is reset home.
	/// </summary>
	void FlagEvent(Room r, Flag f, int ev)
	{
		Hashtable ht = new Hashtable();
		ht[(byte)85] = (short)ev;
		ht[(byte)84] = FlagTable(f);
		foreach (Player m in Members(r))
			Send(m, 89, ht, -1, DeliveryMethod.ReliableOrdered, 0);
		Log("flag team " + f.Team + " event " + ev + " bearer " + f.Bearer);
	}

	/// <summary>
	/// Squared distance; callers compare it with a squared radius, so 49 means 7 units and 8 * 8
	/// means 8 units.
	/// </summary>
	static float D2(float ax, float ay, float az, float bx, float by, float bz)
	{
		float dx = ax - bx, dy = ay - by, dz = az - bz;
		return dx * dx + dy * dy + dz * dz;
	}

	void TickObjectives(Room r)
	{
		if (r.Paused || (!r.Ctf && !r.Cp)) return;
		long now = Now();
		if (now < r.NextObjTick) return;
		// Throttles objective work to one pass per 100 ms of server time.
		r.NextObjTick = now + 100;
		if (r.Ctf && r.Flags == null) ResetObjectives(r);
		if (r.Cp && r.Points == null) ResetObjectives(r);
		if (r.Ctf && r.Flags != null)
			for (int t = 1; t <= 2; t++)
		{
			Flag f = r.Flags[t];
			// The other team's number; a carrier of flag t belongs to this team.
			short enemy = t == 1 ? (short)2 : (short)1;
			if (f.State == 1)
			{
				Player b;
				// If the bearer's actor is gone, dead or in another room, the flag drops where it
				// was last synced.
				if (!byActor.TryGetValue(f.Bearer, out b) || !b.Alive || b.Room != r)
				{
					f.State = 2; f.DroppedAt = now; f.Bearer = -1; FlagEvent(r, f, 2);
					continue;
				}
				f.X = b.X; f.Y = b.Y; f.Z = b.Z;
				Flag home = r.Flags[enemy];
				// Capture needs the carrier's own flag at home and the carrier within 8 units of a
				// point 3 above its stand. Example: stand (0,0,0), carrier (5,3,5) gives 25 + 0 +
				// 25 = 50 < 64, a capture.
				if (home.State == 0 && D2(b.X, b.Y, b.Z, home.HX, home.HY + 3, home.HZ) < 8 * 8)
				{
					r.Obj[enemy]++; b.Points += 3;
				Reward(b, b.Enh.Contains(153) ? 80 : 40, 12);
					// The capture event goes out before the flag is reset, then event 4 reports it
					// at home.
					FlagEvent(r, f, 1);
					f.State = 0; f.Bearer = -1;
					f.X = f.HX; f.Y = f.HY; f.Z = f.HZ;
					FlagEvent(r, f, 4);
					BroadcastScore(r);
				}
				continue;
			}
			// A dropped flag left untouched longer than FlagReturnMs goes home on its own.
			if (f.State == 2 && now - f.DroppedAt > FlagReturnMs)
			{
				f.State = 0; f.X = f.HX; f.Y = f.HY; f.Z = f.HZ;
				FlagEvent(r, f, 4);
				continue;
			}
			// Reached only for a flag at home or on the ground; the first qualifying member in
			// Members order acts and the loop stops.
			foreach (Player pm in Members(r))
			{
				if (!pm.Alive || pm.Team < 1) continue;
				if (!NearFlag(pm.X, pm.Y, pm.Z, f.X, f.Y, f.Z)) continue;
				if (pm.Team == enemy)
				{
					f.State = 1; f.Bearer = pm.Actor; FlagEvent(r, f, 0);
					break;
				}
				// A team touching its own flag at home does nothing; only a dropped one is
				// returned.
				if (pm.Team == t && f.State == 2)
				{
					// own flag on the ground: bringing it back earns too
					f.State = 0; f.X = f.HX; f.Y = f.HY; f.Z = f.HZ;
					Reward(pm, 15, 4);
					FlagEvent(r, f, 3);
					break;
				}
			}
		}
		if (r.Cp && r.Points != null)
		{
			foreach (CPoint c in r.Points)
			{
				// Counts alive members of each team within 7 units of the point.
				int n1 = 0, n2 = 0;
				foreach (Player pm in Members(r))
					if (pm.Alive && D2(pm.X, pm.Y, pm.Z, c.X, c.Y, c.Z) < 49f)
						{ if (pm.Team == 1) n1++; else if (pm.Team == 2) n2++; }
				int oldState = c.State, oldProgress = c.Progress; short oldOwner = c.Owner;
				// A team is wanted only when uncontested: n1 = 2, n2 = 0 gives 1; any mix of both
				// teams gives 0, which freezes progress.
				short want = (short)(n1 > 0 && n2 == 0 ? 1 : n2 > 0 && n1 == 0 ? 2 : 0);
				if (want != 0 && want != c.Owner)
				{
					// A new capturing team starts from zero rather than inheriting the other
					// team's progress.
					if (c.Capturer != want) { c.Capturer = want; c.Progress = 0; }
					// Gain is capped at three players: one player adds 2 per tick, so 50 ticks
					// (about 5 s) to reach 100; three or more add 6, so 17 ticks.
					c.Progress += 2 * Math.Min(3, want == 1 ? n1 : n2);
					c.State = 1;
					if (c.Progress >= 100)
					{
						c.Owner = want; c.State = 2; c.Progress = 100; c.Capturer = -1;
						Log("point " + c.Index + " captured by team " + want + " room " + r.Name);
						// Only members of the capturing team still inside the radius at completion
						// are rewarded.
						foreach (Player pm in Members(r))
							if (pm.Team == want && pm.Alive && D2(pm.X, pm.Y, pm.Z, c.X, c.Y, c.Z) < 49f)
								{ pm.Points += 2; Reward(pm, pm.Enh.Contains(154) ? 80 : 40, 12); }
					}
				}
				else if (want == 0 && n1 == 0 && n2 == 0 && c.State == 1)
				{
					// Progress decays by 1 per tick only while nobody stands on a partly captured
					// point; at 0 the point reverts to owned (2) or neutral (0).
					c.Progress = Math.Max(0, c.Progress - 1);
					if (c.Progress == 0) { c.State = c.Owner > 0 ? (short)2 : (short)0; c.Capturer = -1; }
				}
				// A table is sent on a state or owner change, when progress crosses a multiple of
				// ExpRevenge, or when the last send is older than SpawnProtection.
				if ((c.State != oldState || c.Owner != oldOwner ||
					c.Progress / ExpRevenge != oldProgress / ExpRevenge || now - c.SentAt > SpawnProtection))
				{
					c.SentAt = now;
					Hashtable ht = new Hashtable();
					ht[(byte)82] = PointTable(c);
					foreach (Player pm in Members(r))
						Send(pm, 88, ht, -1, DeliveryMethod.ReliableOrdered, 0);
				}
			}
		}
		// Every 5000 ms each owned point adds 1 to its owner's score, so a team holding two points
		// gains 2.
		if (r.Cp && r.Points != null && now >= r.NextCpScore)
		{
			// per-team capture points: owned points earn score over time
			r.NextCpScore = now + 5000;
			bool any = false;
			foreach (CPoint c in r.Points)
				if (c.Owner > 0) { r.Obj[c.Owner]++; any = true; }
			if (any) BroadcastScore(r);
		}
	}

	void LoadSets(string file) { LoadSets(file, false); }
	/// <summary>
	/// Line format: id|item,item|hp|armor|speed|key:value,...|a:b:c,... Lines with under 7 fields
	/// are skipped; a bad id or item id makes int.Parse throw out of this method. Item bonuses are
	/// keyed by id, so a repeated id replaces the earlier one, while sets keep file order, which
	/// decides matching in WornSet.
	/// </summary>
	void LoadSets(string file, bool asItems)
	{
		// An empty path or a missing file loads nothing.
		if (file == "" || !File.Exists(file)) return;
		foreach (string ln in File.ReadAllLines(file))
		{
			string[] p = ln.Trim().Split('|');
			if (p.Length < 7) continue;
			SetDef s = new SetDef();
			s.Id = int.Parse(p[0], CultureInfo.InvariantCulture);
			var items = new List<int>();
			foreach (string i in p[1].Split(','))
				if (i != "") items.Add(int.Parse(i, CultureInfo.InvariantCulture));
			s.Items = items.ToArray();
			s.Hp = ToInt(p[2]);
			s.Armor = ToInt(p[3]);
			s.Speed = ToInt(p[4]);
			foreach (string e in p[5].Split(','))
			{
				string[] x = e.Split(':');
				// A repeated protection key within a line keeps the last value.
				if (x.Length == 2) s.Prot[ToInt(x[0])] = ToInt(x[1]);
			}
			foreach (string e in p[6].Split(','))
			{
				string[] x = e.Split(':');
				if (x.Length == 3) s.Dmg.Add(new int[] { ToInt(x[0]), ToInt(x[1]), ToInt(x[2]) });
			}
			if (asItems) itemBonus[s.Id] = s; else sets.Add(s);
		}
		Log(asItems ? "item bonuses " + itemBonus.Count : "sets " + sets.Count);
	}

	/// Christmas and new year events give double set effect.
	static SetDef Doubled(SetDef s)
	{
		// Items is shared with the source; numbers, protection values and the third element of
		// each damage triple are doubled into new storage, leaving the source unchanged.
		SetDef d = new SetDef();
		d.Id = s.Id; d.Items = s.Items;
		d.Hp = s.Hp * 2; d.Armor = s.Armor * 2; d.Speed = s.Speed * 2;
		foreach (KeyValuePair<int, int> p in s.Prot) d.Prot[p.Key] = p.Value * 2;
		foreach (int[] x in s.Dmg) d.Dmg.Add(new[] { x[0], x[1], x[2] * 2 });
		return d;
	}

	/// <summary>
	/// Finds the text "view" in the player's state JSON and reads the first brace pair after it as
	/// flat key:value pairs whose values are item ids. Any read or parse error, including no '{'
	/// after it, returns null.
	/// </summary>
	SetDef WornSet(Player p)
	{
		HashSet<int> set = new HashSet<int>();
		try
		{
			string file = Path.Combine(playerStateDir, p.UserId.ToString(CultureInfo.InvariantCulture) + ".json");
			if (playerStateDir == "" || !File.Exists(file)) return null;
			string txt = File.ReadAllText(file);
			int v = txt.IndexOf("\"view\"", StringComparison.Ordinal);
			if (v < 0) return null;
			// The first '}' ends the object, so a nested object would be cut short.
			int o = txt.IndexOf('{', v), cl = txt.IndexOf('}', o);
			foreach (string item in txt.Substring(o + 1, cl - o - 1).Split(','))
			{
				string[] kv = item.Split(':');
				int id;
				// Values that are not positive integers are ignored; "a": 512 adds item 512.
				if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out id) && id > 0) set.Add(id);
			}
		}
		catch { return null; }
		SetDef best = null;
		// The first set in file order whose items are all worn wins; a set with no items never
		// matches.
		foreach (SetDef s in sets)
		{
			bool match = s.Items.Length > 0;
			foreach (int i in s.Items) if (!set.Contains(i)) { match = false; break; }
			if (match) { best = s; break; }
		}
		// Set 9 is doubled during a seasonal window judged by local server time.
		if (best != null && best.Id == 9)
		{
			DateTime now = DateTime.Now;
			if ((now.Month == 12 && now.Day >= 23) || (now.Month == 1 && now.Day <= 4)) best = Doubled(best);
		}
		// Builds a new combined definition so shared set and item definitions are not changed by
		// the sums.
		SetDef c = new SetDef();
		c.Id = best != null ? best.Id : 0;
		c.Items = best != null ? best.Items : new int[0];
		bool any = best != null;
		var parts = new List<SetDef>();
		if (best != null) parts.Add(best);
		foreach (int item in set)
			if (itemBonus.ContainsKey(item)) { parts.Add(itemBonus[item]); any = true; }
		foreach (SetDef s in parts)
		{
			c.Hp += s.Hp; c.Armor += s.Armor; c.Speed += s.Speed;
			foreach (KeyValuePair<int, int> k in s.Prot)
				{ int prev; c.Prot.TryGetValue(k.Key, out prev); c.Prot[k.Key] = prev + k.Value; }
			foreach (int[] x in s.Dmg) c.Dmg.Add(x);
		}
		// Null when no set matched and no worn item has a bonus.
		return any ? c : null;
	}

	void ReadWeek()
	{
		if (Now() < weekReadAt) return;
		// The next allowed read is set before the attempt, so a failed read also waits 60 s.
		weekReadAt = Now() + 60000;
		try
		{
			// week.txt sits in the parent of the player state folder; its format is weapon|set,
			// with the set optional and 0 when absent. Errors keep the previous values.
			string p = Path.GetDirectoryName(playerStateDir.TrimEnd('\\', '/'));
			string f = Path.Combine(p, "week.txt");
			if (!File.Exists(f)) return;
			string[] parts = File.ReadAllText(f).Trim().Split('|');
			weekWeapon = ToInt(parts[0]);
			weekSet = parts.Length > 1 ? ToInt(parts[1]) : 0;
		}
		catch { }
	}

	static int BracketOf(int power)
	{
		// Returns the first bracket whose cap is at least the power; power above every cap falls
		// into the last bracket.
		for (int i = 0; i < BracketMax.Length; i++) if (power <= BracketMax[i]) return i;
		return BracketMax.Length - 1;
	}

	static bool IsBot(int uid)
	{
		return uid >= 101 && uid <= 199;
	}

	int PowerOf(Player p)
	{
		// Non-positive user ids get power 1 without any lookup.
		if (p.UserId <= 0) return 1;
		int lvl = LevelOf(p.UserId);
		// A stored powerLvl can raise the result above the level but never lower it; the result is
		// cached on the player.
		p.PowerLvl = Math.Max(lvl, ReadInt(p.UserId, "powerLvl", lvl));
		return p.PowerLvl;
	}

	void EnsureBracket(int b)
	{
		// Each bracket index 0 to 2 is built once; later calls return at once.
		if (b < 0 || b >= 3 || bracketMade[b]) return;
		bracketMade[b] = true;
		// Iterates a snapshot so rooms added during the loop are not visited; clones are given
		// bracket b, not 3, so they would not be cloned again.
		foreach (Room src in rooms.ToArray())
		{
			if (!src.Permanent || src.Bracket != 3) continue;
			Room r = AddRoom(src.Name + " (до " + BracketMax[b] + " ур.)", src.Mode, src.TimeLimit, src.FragLimit, true, src.M);
			r.LvlMax = BracketMax[b];
			r.Bracket = b;
			r.MaxUsers = src.MaxUsers;
		}
		Log("bracket rooms made: up to level " + BracketMax[b]);
	}

	/// Sends a player report to the local API without blocking.
	void PostReport(string body)
	{
		cb rq = new cb();
		rq.body = body;
		rq.url = apiBase + "/local/report";
		// Queued on the thread pool; the caller gets no result or error back.
		ThreadPool.QueueUserWorkItem(rq.rk);
	}

	/// <summary>
	/// A request with a value at key 9 opens a vote against the user id at key 1; otherwise a value
	/// at key 2 is a yes/no ballot on the current target.
	/// </summary>
	void KickRequest(Player p, Hashtable data)
	{
		Room r = p.Room;
		if (r == null) return;
		int user = Convert.ToInt32(Val(data, 1) ?? 0);
		if (Val(data, 9) != null)
		{
			// One vote per room at a time, and nobody can open one against themselves.
			if (r.Vote != null || user == p.UserId) return;
			Player t = null;
			foreach (Player m in Members(r)) if (m.UserId == user) t = m;
			if (t == null) return;
			KickVote v = new KickVote();
			v.Target = user;
			v.TargetActor = t.Actor;
			v.Reason = Convert.ToByte(Val(data, 9));
			v.Ends = Now() + FlagReturnMs;
			// The initiator counts as a yes ballot already cast.
			v.Yes = 1;
			v.Voted.Add(p.UserId);
			r.Vote = v;
			foreach (Player m in Members(r))
			{
				if (m.UserId < 101 || m.UserId >= 200 || m.UserId == user) continue;
				// Bot-range members other than the target get a ballot time 3000 to 16999 ms from
				// now.
				v.BotAt[m.UserId] = Now() + 3000 + rng.Next(14000);
			}
			v.By = p.Name;
			v.Whom = t.Name;
			// Backslashes and quotes in names are replaced so the hand-built JSON string is not
			// broken by them.
			if (!IsBot(p.UserId))
				PostReport("{\"by\":" + p.UserId + ",\"byNick\":\"" + p.Name.Replace("\\", "/").Replace("\"", "'") +
					"\",\"target\":" + user + ",\"targetNick\":\"" + t.Name.Replace("\\", "/").Replace("\"", "'") + "\",\"reason\":" + v.Reason +
					",\"room\":\"" + r.Name.Replace("\\", "/").Replace("\"", "'") + "\",\"map\":\"" + r.Map + "\"}");
			Hashtable ht = VoteTable(v);
			ht[(byte)9] = v.Reason;
			ht[(byte)10] = p.Name;
			ht[(byte)11] = t.Name;
			foreach (Player m in Members(r)) Send(m, 70, ht, -1, DeliveryMethod.ReliableOrdered, 0);
			Log("vote kick " + user + " by " + p.UserId);
		}
		else if (Val(data, 2) != null && r.Vote != null && r.Vote.Target == user)
		{
			// HashSet.Add returns false for a repeat, so each user's second ballot is ignored.
			if (!r.Vote.Voted.Add(p.UserId)) return;
			if (Convert.ToBoolean(Val(data, 2))) r.Vote.Yes++; else r.Vote.No++;
			foreach (Player m in Members(r)) Send(m, 70, VoteTable(r.Vote), -1, DeliveryMethod.ReliableOrdered, 0);
		}
	}

	static Hashtable VoteTable(KickVote v)
	{
		Hashtable h = new Hashtable();
		h[(byte)1] = v.Target;
		h[(byte)6] = v.Yes;
		h[(byte)7] = v.No;
		return h;
	}

	void TickVotes(Room r)
	{
		KickVote v = r.Vote;
		if (v == null) return;
		long now = Now();
		bool changed = false;
		// Iterates a copy because due entries are removed from BotAt inside the loop.
		foreach (KeyValuePair<int, long> b in new List<KeyValuePair<int, long>>(v.BotAt))
		{
			if (now < b.Value || v.Voted.Contains(b.Key)) continue;
			v.BotAt.Remove(b.Key);
			// A due bot abstains 25% of the time; otherwise it votes yes with 45% chance.
			if (rng.Next(100) < 25) { continue; }
			v.Voted.Add(b.Key);
			if (rng.Next(100) < 45) v.Yes++; else v.No++;
			changed = true;
		}
		if (changed)
			foreach (Player m in Members(r))
				Send(m, 70, VoteTable(v), -1, DeliveryMethod.ReliableOrdered, 0);
		int n = Online(r);
		// The vote stays open until its end time or until ballots reach online count minus one.
		if (now < v.Ends && v.Voted.Count < n - 1) return;
		// Needs a strict majority of those online, not of ballots: with 6 online, 4 yes votes
		// pass.
		bool pass = v.Yes > n / 2;
		Hashtable done = VoteTable(v);
		done[(byte)2] = pass;
		foreach (Player m in Members(r)) Send(m, 70, done, -1, DeliveryMethod.ReliableOrdered, 0);
		// The vote is cleared before the kick so a new one can start.
		r.Vote = null;
		Log("vote result " + v.Target + " yes " + v.Yes + " no " + v.No + " kicked " + pass);
		if (!pass) return;
		// The target stays excluded for 300000 ms of server time.
		r.Excluded[v.Target] = now + 300000;
		foreach (Player m in Members(r))
		{
			if (m.UserId != v.Target) continue;
			Hashtable kicked = new Hashtable();
			kicked[(byte)1] = (short)-16;
			Send(m, 82, kicked, -1, DeliveryMethod.ReliableOrdered, 0);
			FlushProgress(m);
			m.Room = null;
			m.Alive = false;
			// Remaining members get event 106 tagged with the kicked actor's number.
			foreach (Player r2 in Members(r))
				Send(r2, 106, new Hashtable(), m.Actor, DeliveryMethod.ReliableOrdered, 0);
		}
	}

	long Now()
	{
		// Unix milliseconds captured at start plus stopwatch time, so it rises steadily even if
		// the system clock changes.
		return serverEpoch + clock.ElapsedMilliseconds;
	}

	void Log(string s)
	{
		// Nothing is logged, not even to the Unity console, unless -local-server-log opened a
		// file.
		if (log == null) return;
		string line = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + s;
		UnityEngine.Debug.Log("[LocalRoomServer] " + s);
		if (log != null) { log.WriteLine(line); log.Flush(); }
	}

	void Start()
	{
		Application.runInBackground = true;
		Application.targetFrameRate = ExpWin;
		// A non-numeric port argument makes int.Parse throw.
		port = int.Parse(RecoveryBootstrap.Argument("-local-server-port", "18555"), CultureInfo.InvariantCulture);
		mapName = RecoveryBootstrap.Argument("-local-map", "Arena_3lvl");
		statusFile = RecoveryBootstrap.Argument("-local-state", "");
		string logFile = RecoveryBootstrap.Argument("-local-server-log", "");
		if (logFile != "") log = new StreamWriter(logFile, true);
		serverEpoch = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
		MapData primary = new MapData();
		primary.Name = mapName;
		maps.Add(primary);
		// Loaders fill the current map through the shared spawns, flagStands and pointStands
		// fields, so these are pointed at each map's lists before its loaders run.
		spawns = primary.Spawns;
		flagStands = primary.Flags;
		pointStands = primary.Points;
		LoadSpawns(RecoveryBootstrap.Argument("-local-spawns", ""));
		LoadCatalog(RecoveryBootstrap.Argument("-local-catalog", ""));
		LoadWear(RecoveryBootstrap.Argument("-local-wear", ""));
		itemsFile = RecoveryBootstrap.Argument("-local-items", "");
		primary.ItemsFile = itemsFile;
		playerStateDir = RecoveryBootstrap.Argument("-local-player-state", "");
		LoadSets(RecoveryBootstrap.Argument("-local-sets", ""));
		// The same loader reads item bonuses into itemBonus instead of sets.
		LoadSets(RecoveryBootstrap.Argument("-local-wear-bonus", ""), true);
		LoadModes(RecoveryBootstrap.Argument("-local-modes", ""));
		apiBase = RecoveryBootstrap.Argument("-local-api", "http://127.0.0.1:18090");
		ApiBase = apiBase;
		short rTime = short.Parse(RecoveryBootstrap.Argument("-local-time-limit", "10"), CultureInfo.InvariantCulture);
		short rFrags = short.Parse(RecoveryBootstrap.Argument("-local-frag-limit", "50"), CultureInfo.InvariantCulture);
		AddMapRooms(primary, new[]
		{
			"Мясорубка партийных бойцов",
			"Полигон бодрых игроков",
			"Знамя над ареной",
			"Высота у ворот",
			"Заражение на складе"
		}, rTime, rFrags);
		// Entries are name|spawns|items|modes or a bare name; "Depot" expands to
		// Depot-spawns.json, Depot-items.json and Depot-modes.json in -local-maps-dir. Empty or
		// short entries are skipped.
		foreach (string defn in RecoveryBootstrap.Argument("-local-maps", "").Split(';'))
		{
			string[] p = defn.Split('|');
			if (p.Length == 1 && p[0] != "")
			{
				string dir = RecoveryBootstrap.Argument("-local-maps-dir", "");
				p = new[] { p[0], Path.Combine(dir, p[0] + "-spawns.json"),
					Path.Combine(dir, p[0] + "-items.json"), Path.Combine(dir, p[0] + "-modes.json") };
			}
			if (p.Length < 4 || p[0] == "") continue;
			MapData m = new MapData();
			m.Name = p[0];
			m.ItemsFile = p[2];
			maps.Add(m);
			spawns = m.Spawns;
			LoadSpawns(p[1]);
			flagStands = m.Flags;
			pointStands = m.Points;
			LoadModes(p[3]);
			string[] names = MapRoomNames(m.Name);
			AddMapRooms(m, names, rTime, rFrags);
			Log("map " + m.Name + " spawns " + m.Spawns.Count);
		}
		// Shared fields return to the primary map after other maps are loaded.
		spawns = maps[0].Spawns;
		flagStands = maps[0].Flags;
		pointStands = maps[0].Points;
		Log("catalog weapons=" + catalog.Count + " playerState=" + playerStateDir + " rooms=" + rooms.Count);
		net = new NetManager(this, null);
		// With AutoRecycle off, received packet readers are not recycled automatically after each
		// event.
		net.AutoRecycle = false;
		net.EnableStatistics = true;
		net.ChannelsCount = 3;
		net.UpdateTime = 1;
		// Only "-local-bind any" listens on all interfaces; otherwise only loopback.
		bool lan = RecoveryBootstrap.Argument("-local-bind", "") == "any";
		bool started = lan
			? net.Start(IPAddress.Any, IPAddress.IPv6Any, port)
			: net.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, port);
		Log("listen " + (lan ? "0.0.0.0:" : "127.0.0.1:") + port + " ok=" + started + " map=" + mapName + " spawns=" + spawns.Count);
		// The master server gets callbacks for a user's name, level and whether a connected player
		// with that id is in a room, plus a friends file beside the player state folder.
		master = new LocalMasterServer(Log, id =>
		{
			return ReadName(id);
		}, id =>
		{
			return LevelOf(id);
		}, id =>
		{
			foreach (Player p in byActor.Values)
				if (p.UserId == id && p.InRoom) return true;
			return false;
		}, playerStateDir == "" ? "" : Path.Combine(Path.GetDirectoryName(playerStateDir.TrimEnd('\\', '/')), "friends.txt"));
		master.Start(int.Parse(RecoveryBootstrap.Argument("-local-master-port", "18556"), CultureInfo.InvariantCulture));
		// Bots are set up last, after rooms and networking exist.
		InitBots();
	}
}
