/*
 * Runs owner-side contact detection for grenade shots. Each Tick moves the tracer along the
 * trajectory and snapshots the other players. It then sweeps the grenade's path since the previous
 * tick against each player's motion over the same network-time window. A hit needs the grenade
 * within Radius of a player's body centre with no static surface between them, and the earliest
 * such time across all players wins. The Observation built at that moment reaches
 * Impact.CaptureRadial through ObserveImpact. Per-shot State lives in a caller-held storage
 * object, and BeginBlow, MarkDispatch and AbortBlow keep one grenade from detonating twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CCStableWitness;
using UnityEngine;

namespace CCGrenadeContact {
	public static class Runtime {
		/// <summary>
		/// Time is the last trajectory time swept to and ObservedAt the network time of the Targets
		/// snapshot. Targets and Buffer swap every tick together with their pools, so Pose objects
		/// are reused rather than allocated.
		/// </summary>
		sealed class State {
			public lb Shot;
			public long Time,ObservedAt;
			public Dictionary<int,Pose> Targets=new Dictionary<int,Pose>();
			public Dictionary<int,Pose> Buffer=new Dictionary<int,Pose>();
			public Pose[] TargetPool=new Pose[MaxTargets],BufferPool=new Pose[MaxTargets];
			public Impact.Observation Observation;
			public float WallTime;
			public bool Started,Blown,DispatchStarted;
		}
		sealed class Pose {public CombatPlayer Actor;public Vector3 Position;public long Spawn;public Impact.Frame Frame;}
		public const int MaxSweepMilliseconds=150,MaxSegments=128,MaxTargets=128,MaxVisibilitySamples=16;
		const float Radius=6f,Height=3.5f;
		static bool Enabled(lb shot){return CCStableTest.Runtime.Enabled&&shot!=null&&shot.WeaponType==mm.GrenadeExplosion;}
		static bool Finite(float f){return !float.IsNaN(f)&&!float.IsInfinity(f)&&Math.Abs(f)<=100000f;}
		static bool Finite(Vector3 v){return Finite(v.x)&&Finite(v.y)&&Finite(v.z);}
		/// <summary>
		/// The stored State is reused only for the identical shot object; any other shot starts a
		/// fresh State and loses all sweep progress.
		/// </summary>
		static State Get(lb shot,ref object storage){
			var state=storage as State;
			if(state==null||!ReferenceEquals(state.Shot,shot)){state=new State{Shot=shot};storage=state;}
			return state;
		}
		/// <summary>
		/// For enabled grenade shots, raycasts ignore players and report the nearest static hit;
		/// every other case goes to y.Raycast unchanged.
		/// </summary>
		public static bool MapRaycast(Ray ray,out RaycastHit hit,float distance,int mask,bool local,
			CombatPlayer shooter,int weaponType){
			if(!CCStableTest.Runtime.Enabled||weaponType!=(int)mm.GrenadeExplosion)
				return y.Raycast(ray,out hit,distance,mask,local,shooter);
			return StaticRaycast(ray,out hit,distance,mask);
		}
		/// <summary>
		/// RaycastAll returns hits unordered, so they are sorted by distance and the first hit for
		/// which y.CombatPlayerFromHit returns null is reported.
		/// </summary>
		static bool StaticRaycast(Ray ray,out RaycastHit hit,float distance,int mask){
			hit=default(RaycastHit);
			var hits=Physics.RaycastAll(ray,distance,mask);
			Array.Sort(hits,delegate(RaycastHit a,RaycastHit b){return a.distance.CompareTo(b.distance);});
			for(int i=0;i<hits.Length;i++)if(y.CombatPlayerFromHit(hits[i])==null){hit=hits[i];return true;}
			return false;
		}
		/// <summary>
		/// Returns false only for a second detonation of the same owned grenade; non-owners and
		/// other weapons always proceed.
		/// </summary>
		public static bool BeginBlow(bool owner,lb shot,ref object storage){
			if(!owner||!Enabled(shot))return true;
			var state=Get(shot,ref storage);
			if(state.Blown)return false;
			state.Blown=true;return true;
		}
		public static void MarkDispatch(object storage){
			var state=storage as State;if(state!=null)state.DispatchStarted=true;
		}
		/// <summary>
		/// Re-arms detonation only while dispatch has not been marked, so a blow that already
		/// started sending cannot be repeated.
		/// </summary>
		public static void AbortBlow(object storage){
			var state=storage as State;if(state!=null&&!state.DispatchStarted)state.Blown=false;
		}
		/// <summary>
		/// Excludes the shooter, the local player and dead players, and stores body centres at root
		/// plus Height. Pool slots fill in order, so slot index equals the current count, capped at
		/// MaxTargets.
		/// </summary>
		static Dictionary<int,Pose> Snapshot(PlayerManager players,CombatPlayer self,State state,long now){
			var result=state.Buffer;result.Clear();
			if(players==null||players.Players==null)return result;
			foreach(var entry in players.Players){
				CombatPlayer actor=entry.Value;
				if(actor==null||actor==self||actor==players.LocalPlayer||actor.IsDead||actor.transform==null||actor.playerID<=0||!Finite(actor.transform.position))continue;
				if(result.ContainsKey(actor.playerID))continue;
				if(result.Count==MaxTargets)break;
				int slot=result.Count;
				var pose=state.BufferPool[slot];
				if(pose==null)state.BufferPool[slot]=pose=new Pose();
				pose.Actor=actor;pose.Position=actor.transform.position+new Vector3(0f,Height,0f);
				pose.Spawn=actor.SpawnTime;pose.Frame=Impact.Snapshot(actor,now);
				result[actor.playerID]=pose;
			}
			return result;
		}
		/// <summary>
		/// Swapping pools along with dictionaries keeps every Pose in exactly one live dictionary;
		/// the old pair becomes scratch for the next Snapshot.
		/// </summary>
		static void CommitSnapshot(State state){
			var old=state.Targets;state.Targets=state.Buffer;state.Buffer=old;
			var pool=state.TargetPool;state.TargetPool=state.BufferPool;state.BufferPool=pool;
		}
		/// <summary>
		/// Spreads the path points evenly over start..end. Example: 5 points, start 0, end 400, at
		/// 150 gives progress 250/400 and value 4*0.375=1.5, which is halfway between points 1 and
		/// 2.
		/// </summary>
		static Vector3 Position(IList path,long start,long end,long at){
			if(at<=start)return (Vector3)path[0];
			if(at>=end)return (Vector3)path[path.Count-1];
			float progress=(float)(end-at)/(float)(end-start);
			float value=(path.Count-1)*(1f-progress);int index=Mathf.FloorToInt(value);
			index=Math.Max(0,Math.Min(path.Count-2,index));
			float local=value-index;return ((Vector3)path[index+1])*local+((Vector3)path[index])*(1f-local);
		}
		/// <summary>
		/// Solves |p0+t·d|² = Radius² in the target's moving frame and clamps enter and exit to
		/// 0..1. Example: p0=(10,0,0) and d=(-20,0,0) give aa=400, c=64, bb=-400, root=240, enter
		/// 0.2 and exit 0.8. With no relative motion, contact means already within Radius.
		/// </summary>
		static bool Contact(Vector3 a,Vector3 b,Vector3 targetA,Vector3 targetB,out float enter,out float exit){
			var p0=a-targetA;var d=b-a-(targetB-targetA);
			float c=p0.sqrMagnitude-Radius*Radius;enter=0f;exit=1f;
			float aa=d.sqrMagnitude;
			if(aa<=.0000001f)return c<=0f;
			float bb=2f*Vector3.Dot(p0,d);float disc=bb*bb-4f*aa*c;
			if(disc<0f)return false;
			float root=Mathf.Sqrt(disc);
			enter=Math.Max(0f,(-bb-root)/(2f*aa));
			exit=Math.Min(1f,(-bb+root)/(2f*aa));
			return enter<=exit&&enter<=1f&&exit>=0f;
		}
		/// <summary>
		/// A hit within 0.001 of the full distance still counts as visible, and StaticRaycast lets
		/// players never block the line.
		/// </summary>
		static bool Visible(Vector3 from,Vector3 target){
			var delta=target-from;float distance=delta.magnitude;
			if(distance<=.0001f)return true;
			RaycastHit hit;
			return!StaticRaycast(new Ray(from,delta),out hit,distance,-773)
				||hit.distance>=distance-.001f;
		}
		static bool Sweep(IList path,long launch,long end,long from,long to,long previousObserved,long observed,
			Dictionary<int,Pose> old,Dictionary<int,Pose> current,out Vector3 impact,out int primary,out double contactAt){
			impact=Vector3.zero;primary=0;contactAt=0;
			if(to<=from||to-from>MaxSweepMilliseconds||observed<=previousObserved||observed-previousObserved>MaxSweepMilliseconds)return false;
			// scale is milliseconds per path segment. Example: 41 points over 2000 ms give 50, so
			// a window of 1020..1120 after launch covers segments 20 to 22.
			double scale=(double)(end-launch)/(path.Count-1);
			int first=Math.Max(0,(int)Math.Floor((from-launch)/scale));
			int last=Math.Min(path.Count-2,(int)Math.Floor((to-launch)/scale));
			if(last-first+1>MaxSegments)return false;
			long delta=observed-previousObserved;double best=double.MaxValue;Vector3 bestImpact=Vector3.zero;
			for(int index=first;index<=last;index++){
				double segmentFrom=Math.Max(from,launch+index*scale),segmentTo=Math.Min(to,launch+(index+1)*scale);
				if(segmentTo<=segmentFrom)continue;
				float localFrom=(float)((segmentFrom-(launch+index*scale))/scale),localTo=(float)((segmentTo-(launch+index*scale))/scale);
				Vector3 pathA=(Vector3)path[index],pathB=(Vector3)path[index+1];
				if(!Finite(pathA)||!Finite(pathB))return false;
				Vector3 a=Vector3.Lerp(pathA,pathB,localFrom),b=Vector3.Lerp(pathA,pathB,localTo);
				foreach(var next in current){
					Pose previous;
					// Only players present in both snapshots with the same actor and life are
					// tested, because their positions are interpolated between the two snapshot
					// times.
					if(!old.TryGetValue(next.Key,out previous)||previous.Actor!=next.Value.Actor
						||previous.Spawn!=next.Value.Spawn)continue;
					var movement=next.Value.Position-previous.Position;
					// Motion beyond 250 units per second plus 0.25 is skipped; over 100 ms the
					// allowance is 25.25.
					if(movement.magnitude>(250f*delta/1000f+.25f))continue;
					Vector3 targetA=Vector3.Lerp(previous.Position,next.Value.Position,(float)((segmentFrom-previousObserved)/delta));
					Vector3 targetB=Vector3.Lerp(previous.Position,next.Value.Position,(float)((segmentTo-previousObserved)/delta));
					float enter,exit;
					if(!Contact(a,b,targetA,targetB,out enter,out exit))continue;
					float localImpact=enter;
					// Samples 17 points across the overlap and advances localImpact past hidden
					// ones. At the first visible sample, four bisection steps move the result back
					// toward the last hidden point.
					for(int sample=0;sample<=MaxVisibilitySamples;sample++){
						float value=enter+(exit-enter)*sample/MaxVisibilitySamples;
						double candidateAt=segmentFrom+(segmentTo-segmentFrom)*value;
						// Stops once the samples pass an earlier contact already found, so best
						// only ever moves earlier.
						if(candidateAt>=best)break;
						Vector3 grenade=Vector3.Lerp(a,b,value),player=Vector3.Lerp(targetA,targetB,value);
						if(!Visible(grenade,player)){localImpact=value;continue;}
						if(sample>0){
							for(int search=0;search<4;search++){
								float middle=(localImpact+value)*.5f;
								if(Visible(Vector3.Lerp(a,b,middle),Vector3.Lerp(targetA,targetB,middle)))value=middle;
								else localImpact=middle;
							}
						}
						best=segmentFrom+(segmentTo-segmentFrom)*value;bestImpact=Vector3.Lerp(a,b,value);
						primary=next.Key;
						break;
					}
				}
			}
			if(best==double.MaxValue)return false;
			impact=bestImpact;contactAt=best;return true;
		}
		/// <summary>
		/// A null observation makes CaptureRadial fall back to the shot's listed targets.
		/// </summary>
		public static void ObserveImpact(CombatPlayer owner,lb shot,object storage){
			var state=storage as State;
			Impact.CaptureRadial(owner,shot,state==null?null:state.Observation);
		}
		/// <summary>
		/// alpha places contactAt between the previous snapshot and now; ObservedAt 1000, now 1100
		/// and contactAt 1040 give 0.4. Every candidate shares it, as Impact's batch rule requires.
		/// </summary>
		static Impact.Observation Observation(State state,Dictionary<int,Pose> current,long now,int primary,double contactAt){
			var candidates=new List<Impact.Candidate>();float alpha=(float)((contactAt-state.ObservedAt)/(now-state.ObservedAt));
			foreach(var next in current){
				Pose previous;
				if(!state.Targets.TryGetValue(next.Key,out previous)||previous.Frame==null||next.Value.Frame==null
					||previous.Actor!=next.Value.Actor||previous.Spawn!=next.Value.Spawn)continue;
				if((next.Value.Position-previous.Position).magnitude>250f*(now-state.ObservedAt)/1000f+.25f)continue;
				candidates.Add(new Impact.Candidate { Previous=previous.Frame,Current=next.Value.Frame,Alpha=alpha });
			}
			return new Impact.Observation { At=now,Primary=primary,Candidates=candidates.ToArray() };
		}
		/// <summary>
		/// Returns 0 when it does not handle the shot or fails, 1 while the grenade is in flight or
		/// already blown, and 2 with impact set when it should detonate.
		/// </summary>
		public static int Tick(GrenadeTracer tracer,lb shot,bool owner,CombatPlayer shooter,ref object storage,out Vector3 impact){
			impact=Vector3.zero;
			if(!owner||!Enabled(shot))return 0;
			var state=Get(shot,ref storage);
			if(state.Blown)return 1;
			try{
				if(tracer==null||shooter==null)return 0;
				TimeManager timeManager=TimeManager.Instance;PlayerManager players=PlayerManager.Instance;
				if(timeManager==null||players==null)return 0;
				long now=timeManager.NetworkTime,start=shot.TimeStamp,end=shot.LandingTimeStamp;
				IList path=shot.Trajectory;
				if(path==null||path.Count<2||path.Count>4096||end<=start)return 0;
				if(now<start)return 1;
				long marker=Math.Min(now,end);
				Vector3 tracer_position=Position(path,start,end,marker);
				if(!Finite(tracer_position))return 0;
				Dictionary<int,Pose> snapshot=Snapshot(players,shooter,state,now);
				float wall=Time.realtimeSinceStartup;
				// If trajectory time went backwards, this tick only re-baselines from the fresh
				// snapshot and tests nothing.
				if(state.Started&&marker<state.Time){
					CommitSnapshot(state);
					state.ObservedAt=now;state.Started=false;state.Observation=null;state.WallTime=wall;return 1;
				}
				// Sweeps only a short forward window, with both clocks advanced by at most 150 ms
				// and wall time by at most 0.25 s; any other tick just re-baselines.
				bool sweep=state.Started
					&&now>state.ObservedAt&&now-state.ObservedAt<=MaxSweepMilliseconds
					&&marker>state.Time&&marker-state.Time<=MaxSweepMilliseconds&&wall-state.WallTime<=.25f&&wall>=state.WallTime;
				Vector3 value=Vector3.zero;
				int primary=0;double contactAt=0;
				bool hit=sweep&&Sweep(path,start,end,state.Time,marker,state.ObservedAt,now,
					state.Targets,snapshot,out value,out primary,out contactAt);
				if(!hit)value=Vector3.zero;
				// Built before CommitSnapshot, because it pairs the still-current Targets with the
				// new snapshot.
				state.Observation=hit?Observation(state,snapshot,now,primary,contactAt):null;
				state.Started=true;state.Time=marker;state.ObservedAt=now;CommitSnapshot(state);state.WallTime=wall;
				if(hit){impact=value;tracer.transform.position=impact;return 2;}
				// Reaching the landing time without contact detonates at shot.Origin.
				if(now>=end){impact=shot.Origin;return 2;}
				tracer.setRocketVisible(true);tracer.transform.position=tracer_position;
				// Repeats Position's segment math to aim the tracer at the next point; LookAt is
				// skipped when the two points coincide.
				float point=(path.Count-1)*(1f-(float)(end-marker)/(end-start));
				int next=Math.Max(0,Math.Min(path.Count-2,Mathf.FloorToInt(point)));
				Vector3 target=(Vector3)path[next+1];
				if((Vector3)path[next]!=target)tracer.transform.LookAt(target);
				if(players.Scan(tracer_position+new Vector3(0,-3.5f,0),Radius)>0){impact=tracer_position;return 2;}
				return 1;
			}catch{state.Started=false;state.Observation=null;state.Targets.Clear();return 0;}
		}
	}
}
