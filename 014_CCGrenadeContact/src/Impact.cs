/*
 * Builds owner-side evidence for projectile shots and attaches it to the outgoing shot message.
 * CaptureRadial collects one pose row per affected player: from a swept Observation when one is
 * passed in, otherwise from single-frame snapshots of the shot's player targets. It parks the rows
 * in a bounded pending table keyed by the shot object. Append later takes that entry and encodes
 * as many rows as fit under the transport's size limit. It stores the result under Key and always
 * discards the entry, so CaptureRadial must run first for the same shot, and entries older than
 * one second are ignored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CCStableWitness;
using UnityEngine;

namespace CCGrenadeContact {
	public static class Impact {
		/// <summary>
		/// One actor's pose at a network time; Id and Spawn let Row reject pairs that belong to
		/// different players or to different lives of one player.
		/// </summary>
		public sealed class Frame {
			public CombatPlayer Actor;
			public int Id;
			public long Spawn;
			public long Observed;
			public Vector3 Root;
			public Canonical.Frame Pose;
		}
		/// <summary>
		/// Two frames of one actor around a contact; Alpha in 0..1 places the contact between
		/// Previous (0) and Current (1).
		/// </summary>
		public sealed class Candidate {
			public Frame Previous;
			public Frame Current;
			public float Alpha;
		}
		/// <summary>
		/// At must equal the network time CaptureRadial reads, or the whole observation is
		/// discarded; the Primary actor's candidate is taken before all others.
		/// </summary>
		public sealed class Observation {
			public long At;
			public int Primary;
			public Candidate[] Candidates;
		}
		/// <summary>
		/// Rows waiting for Append, with the single Previous time and Alpha they all share; Created
		/// is wall-clock seconds used for the one-second expiry.
		/// </summary>
		sealed class Pending {
			public float Created;
			public float Alpha;
			public long Previous;
			public bool Swept;
			public Hashtable Metadata;
			public List<CompactBatch.Row> Rows;
		}
		const BindingFlags all=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.Instance;
		public const int Key=673;
		public const int MaxRows=32;
		/// <summary>
		/// Together these form a FIFO of at most 64 shots; Append removes entries directly, so
		/// order can still hold shots already gone from pending, and evicting those does nothing.
		/// </summary>
		static readonly Dictionary<lb,Pending> pending=new Dictionary<lb,Pending>();
		static readonly Queue<lb> order=new Queue<lb>();
		static readonly FieldInfo networkConnection=typeof(NetworkManager).GetField("bac",all);
		static readonly FieldInfo connectionPeer=typeof(js).GetField("cjn",all);
		static readonly FieldInfo transportPeer=typeof(jf).GetField("cbi",all);
		/// <summary>
		/// Rejects NaN, infinities and magnitudes above 100000, so bad positions never reach
		/// distance math or the encoded record.
		/// </summary>
		static bool Finite(float f){return !float.IsNaN(f)&&!float.IsInfinity(f)&&Math.Abs(f)<=100000f;}
		static bool Finite(Vector3 p){return Finite(p.x)&&Finite(p.y)&&Finite(p.z);}
		static float[] V(Vector3 p){return new float[]{ p.x,p.y,p.z };}
		static bool Projectile(lb shot){
			if(shot==null||shot.LaunchMode!=ft.Trajectory)return false;
			int weapon=(int)shot.WeaponType;
			return weapon==(int)mm.GrenadeExplosion||weapon==(int)mm.TheHive||weapon==(int)mm.Rocket;
		}
		/// <summary>
		/// Returns null instead of throwing; every caller treats null as "skip this player".
		/// </summary>
		public static Frame Snapshot(CombatPlayer actor,long now){
			try{
				if(!Canonical.Enabled||actor==null||actor.playerID<=0||actor.IsDead
					||actor.transform==null||now<=0L)return null;
				Vector3 root=actor.transform.position;if(!Finite(root))return null;
				var pose=Canonical.Snapshot(actor.GetComponent<NetworkTransformInterpolation>());if(pose==null)return null;
				return new Frame { Actor=actor,Id=actor.playerID,Spawn=actor.SpawnTime,Observed=now,
					Root=root,Pose=pose };
			}catch{return null;}
		}
		/// <summary>
		/// Accepts a pair only if it is the same actor, id and life, Current was observed exactly
		/// at, Previous is 0..150 ms earlier, and Alpha lies in 0..1. Example: Previous 1000 with
		/// at 1120 passes; Previous 960 (a 160 ms gap) fails.
		/// </summary>
		static CompactBatch.Row Row(Candidate c,long at){
			if(c==null||c.Previous==null||c.Current==null||c.Previous.Actor!=c.Current.Actor
				||c.Previous.Id!=c.Current.Id||c.Previous.Spawn!=c.Current.Spawn
				||c.Current.Observed!=at||c.Previous.Observed>at||at-c.Previous.Observed>150
				||!Finite(c.Alpha)||c.Alpha<0f||c.Alpha>1f)return null;
			// A zero-length interval is allowed only as a static snapshot, with alpha exactly 1
			// and identical roots, which is how the target-list path builds its pairs.
			if(c.Previous.Observed==at&&(c.Alpha!=1f||!c.Previous.Root.Equals(c.Current.Root)))return null;
			return new CompactBatch.Row{ Actor=c.Current.Id,LocalSpawn=c.Current.Spawn,
				Current=c.Current.Pose,Previous=c.Previous.Pose };
		}
		public static void CaptureRadial(CombatPlayer owner,lb shot,Observation observed){
			try{
				if(!Canonical.Enabled||!Projectile(shot))return;
				PlayerManager players=PlayerManager.Instance;TimeManager time=TimeManager.Instance;
				if(players==null||owner==null||owner!=players.LocalPlayer||owner.transform==null
					||time==null||!Finite(shot.Origin)||!Finite(owner.transform.position))return;
				long now=time.NetworkTime;if(now<=0L||shot.TimeStamp<=0L||shot.TimeStamp>now)return;
				var rows=new List<CompactBatch.Row>();var ids=new HashSet<int>();
				cn weapon=owner.ShotController.GetWeaponByType((int)shot.WeaponType);if(weapon==null)return;
				// Rockets use a fixed reach of 30; other weapons use 1.5 times the weapon's
				// Distance, so Distance 8 gives 12.
				float range=shot.WeaponType==mm.Rocket?30f:weapon.Distance*1.5f;
				if(!Finite(range)||range<=0f)return;
				long previous=now;float alpha=1f;bool swept=observed!=null;
				if(observed!=null){
					if(observed.At!=now||observed.Candidates==null)return;
					// Phase 0 takes only the primary actor and phase 1 the rest, so the primary
					// becomes the first row and fixes the shared previous and alpha; ids keeps
					// each player to one row.
					for(int phase=0;phase<2;phase++)foreach(Candidate c in observed.Candidates){
						if(c==null||c.Current==null||c.Previous==null
							||c.Current.Id==observed.Primary!=(phase==0)||!ids.Add(c.Current.Id))continue;
						var current=Vector3.Lerp(c.Previous.Root,c.Current.Root,c.Alpha);
						if(Vector3.Distance(current+Vector3.up*3.5f,shot.Origin)>range)continue;
						var row=Row(c,now);if(row==null)continue;
						// Previous and Alpha are encoded once for the whole batch, so rows that
						// disagree with the first row are dropped rather than re-timed.
						if(rows.Count==0){previous=c.Previous.Observed;alpha=c.Alpha;}
						else if(previous!=c.Previous.Observed||alpha!=c.Alpha)continue;
						rows.Add(row);if(rows.Count>=MaxRows)break;
					}
				}else if(shot.HasTargets)foreach(lf target in shot.Targets){
					// Without an observation, each distinct positive cus whose cux is lg.Player
					// and which maps to a player other than the owner is snapshotted once and
					// paired with itself.
					if(target.cux!=lg.Player||target.cus<=0||!ids.Add(target.cus)
						||!players.Players.TryGetValue(target.cus,out CombatPlayer actor)
						||actor==owner)continue;
					var frame=Snapshot(actor,now);
					var row=Row(new Candidate { Previous=frame,Current=frame,Alpha=1f },now);
					if(row!=null)rows.Add(row);
					if(rows.Count>=MaxRows)break;
				}
				if(rows.Count==0)return;
				var metadata=new Hashtable();
				// Append reads key 2 back as the encoding anchor and writes the payload under key
				// 6.
				metadata.Add((byte)1,2);metadata.Add((byte)2,now);
				metadata.Add((byte)3,shot.TimeStamp);metadata.Add((byte)4,V(owner.transform.position));
				metadata.Add((byte)5,V(shot.Origin));
				// Enqueue only on first capture, so a repeat capture replaces the entry without
				// taking a second queue slot.
				if(!pending.ContainsKey(shot))order.Enqueue(shot);
				pending[shot]=new Pending { Created=Time.realtimeSinceStartup,Metadata=metadata,
					Rows=rows,Previous=previous,Alpha=alpha,Swept=swept };
				while(order.Count>64)pending.Remove(order.Dequeue());
			}catch{}
		}
		/// <summary>
		/// Any missing link or an MTU outside 64..65535 gives 0, and Append then skips. Example:
		/// MTU 1500 gives min(1500,1432)-4 = 1428.
		/// </summary>
		static int Limit(object network){
			var connection=networkConnection.GetValue(network);
			var peer=connection==null?null:connectionPeer.GetValue(connection) as dw;
			var transport=peer==null||peer.zz==null?null:transportPeer.GetValue(peer.zz) as hh;
			if(transport==null)return 0;
			int mtu=transport.Mtu;if(mtu<64||mtu>65535)return 0;
			return Math.Min(mtu,1432)-4;
		}
		static int Size(Hashtable h){
			using(var stream=new MemoryStream()){jq.Serialize(stream,h,true);return(int)stream.Length;}
		}
		/// <summary>
		/// Measures a clone wrapped like the final message, so testing a size never changes
		/// original.
		/// </summary>
		static bool Fits(Hashtable original,Hashtable metadata,int limit){
			var data=(Hashtable)original.Clone();data[Key]=metadata;
			var message=new Hashtable();message.Add(244,(byte)97);message.Add(245,data);
			return Size(message)<=limit;
		}
		/// <summary>
		/// The finally block removes the pending entry on every path. Content already under Key is
		/// never overwritten, and if no rows fit, original is returned unchanged.
		/// </summary>
		public static Hashtable Append(Hashtable original,lb shot,object network){
			if(!Canonical.Enabled||original==null||!Projectile(shot))return original;
			try{
				Pending state;if(!pending.TryGetValue(shot,out state)
					||Time.realtimeSinceStartup-state.Created>1f||original.ContainsKey(Key))return original;
				int limit=Limit(network);if(limit<=0)return original;
				var metadata=(Hashtable)state.Metadata.Clone();
				var rows=new List<CompactBatch.Row>(state.Rows);long anchor=(long)metadata[(byte)2];
				// Drops rows from the end until the message fits, so the primary row is the last
				// to go; a null encoding also costs one row.
				while(rows.Count>0){
					byte[] payload=CompactBatch.Encode(rows,anchor,state.Previous,state.Alpha,state.Swept);
					if(payload==null){rows.RemoveAt(rows.Count-1);continue;}
					metadata[(byte)6]=payload;
					if(Fits(original,metadata,limit)){original[Key]=metadata;break;}
					rows.RemoveAt(rows.Count-1);
				}
			}catch{}finally{pending.Remove(shot);}
			return original;
		}
	}
}
