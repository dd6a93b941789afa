/*
 * Gates the test features on an environment variable and holds a pose capability offered by the
 * server. ReceiveTransport takes event 202 carrying a 32-character lowercase hex nonce, binds it
 * to the current peer object and answers with request 204 echoing it. Model4Enabled stays true
 * only while that same peer is still the connection's transport; otherwise it drops the nonce and
 * clears pose state. RoomSettingsRouting swaps code 103 for 125 when a room payload has an exact
 * shape.
 */
using System;
using System.Reflection;

namespace CCStableTest {
public static class Runtime {
 public static readonly bool Enabled = Environment.GetEnvironmentVariable("CC_TEST_BATTLE_PREVIEW") == "1";
 /// <summary>
 /// A peer change resets the peer, nonce, retry time and sender, but keeps the connection lookup
 /// handles.
 /// </summary>
 static object capabilityPeer; static string capabilityNonce; static float capabilityNextAttempt;
 static MethodInfo capabilityConnection, capabilitySender; static FieldInfo capabilityPeerField;
 public static bool Model4Enabled {
  get {
   if(!Enabled || capabilityNonce==null) return false;
   try {
    js connection=js.Connection;
    object transport=connection==null || capabilityPeerField==null ? null : capabilityPeerField.GetValue(connection);
    if(transport!=null && ReferenceEquals(transport,capabilityPeer)) return true;
   } catch { }
   // Reached when the connection or its transport is gone or different, or the read throws; pose
   // features stay off until a nonce arrives again.
   capabilityNonce=null; capabilityNextAttempt=0f; capabilitySender=null; CCStableWitness.Capture.ClearAll(); CCStableWitness.Sidecar.Clear(); return false;
  }
 }
 /// <summary>
 /// Returns true for every code-202 event while enabled, even a malformed one, and false otherwise.
 /// </summary>
 public static bool ReceiveTransport(int code,System.Collections.Hashtable envelope){
  if(!Enabled || code!=202) return false;
  System.Collections.Hashtable body=envelope==null ? null : envelope[245] as System.Collections.Hashtable;
  if(body==null) return true;
  string nonce=body["cc_pose_caps_nonce"] as string;
  // The body must hold exactly these two keys, with cc_pose_caps boxed as int 12.
  if(body.Count!=2 || !(body["cc_pose_caps"] is int) || (int)body["cc_pose_caps"]!=12 || nonce==null || nonce.Length!=32) return true;
  for(int i=0;i<nonce.Length;i++) { char c=nonce[i]; if((c<'0'||c>'9')&&(c<'a'||c>'f')) return true; }
  try {
   if(capabilityConnection==null) {
    Type type=typeof(NetworkManager).Assembly.GetType("js",false);
    if(type==null) return true;
    capabilityConnection=type.GetMethod("get_Connection",BindingFlags.Static|BindingFlags.Public);
    capabilityPeerField=type.GetField("cjn",BindingFlags.Instance|BindingFlags.NonPublic);
   }
   if(capabilityConnection==null || capabilityPeerField==null) return true;
   object connection=capabilityConnection.Invoke(null,null);
   object peer=connection==null ? null : capabilityPeerField.GetValue(connection);
   if(peer==null) return true;
   // A new peer invalidates everything bound to the old one, including stored pose Frames.
   if(!ReferenceEquals(peer,capabilityPeer)) {
    capabilityPeer=peer; capabilityNonce=null; capabilityNextAttempt=0f; capabilitySender=null;
    CCStableWitness.Capture.ClearAll(); CCStableWitness.Canonical.Clear(); CCStableWitness.Sidecar.Clear();
   }
   // Repeats of the accepted nonce are ignored and replies are at least one second apart; the
   // nonce is stored only after the send returns, so a throwing send is retried on a later event.
   if(capabilityNonce==nonce || UnityEngine.Time.realtimeSinceStartup<capabilityNextAttempt) return true;
   capabilityNextAttempt=UnityEngine.Time.realtimeSinceStartup+1f;
   if(capabilitySender==null) {
    // The sender is found by shape: SendRequest taking an enum, a Hashtable, a bool, an enum and a
    // byte.
    foreach(MethodInfo candidate in peer.GetType().GetMethods(BindingFlags.Instance|BindingFlags.Public)) {
     ParameterInfo[] cp=candidate.GetParameters();
     if(candidate.Name=="SendRequest" && cp.Length==5 && cp[0].ParameterType.IsEnum && cp[1].ParameterType==typeof(System.Collections.Hashtable) && cp[2].ParameterType==typeof(bool) && cp[3].ParameterType.IsEnum && cp[4].ParameterType==typeof(byte)) { capabilitySender=candidate; break; }
    }
   }
   if(capabilitySender==null) return true;
   ParameterInfo[] p=capabilitySender.GetParameters();
   capabilitySender.Invoke(peer,new object[]{Enum.ToObject(p[0].ParameterType,204),new System.Collections.Hashtable {{"cc_pose_caps",12},{"cc_pose_caps_nonce",nonce}},true,Enum.Parse(p[3].ParameterType,"ReliableOrdered"),(byte)0});
   capabilityNonce=nonce;
  } catch(Exception) { }
  return true;
 }
}

public static class CombatTransport {
 static readonly FieldInfo peer=typeof(jf).GetField("cbi",BindingFlags.Instance|BindingFlags.NonPublic);
}

public static class RoomSettingsRouting {
 /// <summary>
 /// Any key missing, any value boxed as a different type (an int where short is required), an empty
 /// map or name, or an exception keeps the original code.
 /// </summary>
 public static int LobbyCode(int code,System.Collections.Hashtable envelope) {
  if(!Runtime.Enabled || code!=103) return code;
  try {
   System.Collections.Hashtable room=envelope==null ? null : envelope[245] as System.Collections.Hashtable;
   if(room==null || !(room["time_limit"] is short) || !(room["frag_limit"] is short) || !(room["friendly_fire"] is bool) ||
      !(room["lvl_min"] is short) || !(room["lvl_max"] is short) || !(room["game_mode"] is byte) || !(room["max_users"] is short) ||
      !(room["map"] is string) || !(room["name"] is string) || ((string)room["map"]).Length==0 || ((string)room["name"]).Length==0) return code;
   System.Collections.Hashtable param=room["game_param"] as System.Collections.Hashtable;
   if(param==null || !(param["transform_per_second"] is int) || (int)param["transform_per_second"]!=20 ||
      !(param["remote_animation_send"] is bool) || !(param["remote_animation_receive"] is bool) ||
      !(param["destroy_geometry"] is bool) || !(param["tcp_transform_per_second"] is int) ||
      !(param["interpolation_mode"] is byte) || (byte)param["interpolation_mode"]!=3) return code;
   return 125;
  } catch(Exception) { return code; }
 }
}
}
