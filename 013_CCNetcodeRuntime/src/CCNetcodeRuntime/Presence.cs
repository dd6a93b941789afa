using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
  // Keeps a hosted room's listing on the master server in step with whether it is
  // really hosted.
  //
  // The game publishes and clears its room through `io.UpdateGameStatus`; both calls
  // are routed through here. A published room is armed and re-announced at an
  // interval while the master is connected. A clear is let through unless the room is
  // armed and the peer it comes from is resolvably not the game's own connection, so
  // a connection that is not the game's does not take a live room off the list.
  //
  // Everything is resolved by name and fails closed to the game's normal behaviour.
  public static class Presence
  {
    const float RepublishSeconds = 60f;   // interval between re-announcements of an armed room

    static bool _bound;
    static MethodInfo _update;             // io.UpdateGameStatus(string room, string host, byte online, byte max)
    static MethodInfo _connectionOf;       // js.get_Connection()  static
    static MethodInfo _masterInstance;     // MasterServerClient.get_Instance()  static
    static MethodInfo _masterConnected;    // MasterServerClient.get_IsConnected
    static MethodInfo _listenerOf;         // jf.get_Listener on a peer
    static FieldInfo  _gameListener;       // js.listener
    static Type       _js;

    // What was last published, so the re-announcements repeat the same room and host.
    static string _room = "";
    static string _host = "";
    static byte _online, _max;

    // Whether a room is announced, and when it last was.
    static bool _armed;
    static float _publishedAt;

    // Counters for the report.
    static int _passed, _suppressed, _republished;

    // Passes the game's clear of its room on to the master, unless the room is armed
    // and `peer` is resolvably not the peer the game's own connection runs over.
    //
    // `null` for `peer` means there was no peer at all, and with
    // `Config.ComradesPresence` off every clear goes through.
    public static void Clear(string room, string host, byte online, byte max, object peer)
    {
      bool pass = true;
      try
      {
        Bind();
        pass = !Config.ComradesPresence || !_armed || CarriesTheGame(peer);
      }
      catch (Exception) { } // unresolved or unreadable: behave exactly as the game does

      if (pass)
      {
        _armed = false;
        _passed++;
        Send(room, host, online, max);
      }
      else _suppressed++;
    }

    // The game publishes its room through the same call `Clear` does. A non-empty room
    // is remembered and armed for re-announcement.
    //
    // The publish goes out even if the bind or the arming fails, so nothing of the
    // game's own call is lost here.
    public static void Publish(string room, string host, byte online, byte max)
    {
      try
      {
        Bind();
        _room = room ?? "";
        _host = host ?? "";
        _online = online;
        _max = max;
        _armed = _room.Length > 0;
        _publishedAt = Time.realtimeSinceStartup;

        if (_armed) EnsureDriver();
      }
      catch (Exception) { } // unresolved: the game's own call goes out alone, as before

      Send(room, host, online, max);
    }

    // Leaving a battle takes an armed room off the master's list.
    public static void OnLeaveBattle()
    {
      if (!_armed) return;
      _armed = false;
      _passed++;
      Send("", "", 0, 0);
    }

    // Called once a second off the driver. Re-announces the armed room once every
    // `RepublishSeconds`, and only while the master is connected. It is not a retry
    // loop: a missed re-announcement waits for the next interval.
    public static void Tick()
    {
      if (!_armed || !Config.ComradesPresence) return;
      try
      {
        if (Time.realtimeSinceStartup - _publishedAt < RepublishSeconds) return;
        _publishedAt = Time.realtimeSinceStartup;
        if (!MasterConnected()) return;   // nothing to announce to while the game is off the master
        _republished++;
        Send(_room, _host, _online, _max);
      }
      catch (Exception) { }
    }

    // True unless `peer` is resolvably NOT the game's own peer.
    //
    // Compared by value against the listener stored on the game's connection, never by
    // type alone. If anything fails to resolve this says "clear".
    static bool CarriesTheGame(object peer)
    {
      if (peer == null || _listenerOf == null || _connectionOf == null || _gameListener == null) return true;
      object listener = _listenerOf.Invoke(peer, null);
      if (listener == null) return false;
      if (_gameListener.FieldType != listener.GetType()) return false;
      object connection = _connectionOf.Invoke(null, null);
      return connection != null && ReferenceEquals(_gameListener.GetValue(connection), listener);
    }

    static void Send(string room, string host, byte online, byte max)
    {
      try { if (_update != null) _update.Invoke(null, new object[] { room ?? "", host ?? "", online, max }); }
      catch (Exception) { }
    }

    // The game's own reading of whether the master server is connected, so a
    // re-announcement is not sent to a master that cannot take the call.
    static bool MasterConnected()
    {
      if (_masterInstance == null || _masterConnected == null) return false;
      object instance = _masterInstance.Invoke(null, null);
      return instance != null && Convert.ToBoolean(_masterConnected.Invoke(instance, null));
    }

    static PresenceDriver _driver;

    static void EnsureDriver()
    {
      if (_driver != null) return;
      GameObject go = new GameObject("CCNetcode presence");
      go.hideFlags = HideFlags.HideAndDontSave;
      UnityEngine.Object.DontDestroyOnLoad(go);
      _driver = go.AddComponent<PresenceDriver>();
    }

    static void Bind()
    {
      if (_bound) return;
      _bound = true;

      Type ioType = Game.Find("io");
      if (ioType != null)
        _update = ioType.GetMethod("UpdateGameStatus", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
          null, new Type[] { typeof(string), typeof(string), typeof(byte), typeof(byte) }, null);

      // The peer the game's own connection runs over, and the listener the connection
      // is wired to. Other connections' peers share the same base type, so the
      // question is asked by value: is this peer carrying the game's own listener.
      Type peerType = Game.Find("jf");
      _listenerOf = peerType != null
        ? peerType.GetMethod("get_Listener", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null)
        : null;

      _js = Game.Find("js");
      if (_js != null)
      {
        _connectionOf = _js.GetMethod("get_Connection", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
          null, Type.EmptyTypes, null);
        foreach (FieldInfo candidate in _js.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
          // The listener field is the one whose type can join a room; it has to be the only one.
          if (candidate.FieldType.GetMethod("JoinRoom", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new Type[] { typeof(Hashtable), typeof(Hashtable) }, null) != null)
          {
            if (_gameListener != null) { _gameListener = null; break; } // two, not one
            _gameListener = candidate;
          }
        }
      }

      Type msType = Game.Find("MasterServerClient");
      if (msType != null)
      {
        _masterInstance = msType.GetMethod("get_Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
        _masterConnected = msType.GetMethod("get_IsConnected", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
      }

      if (_update == null) Note("off, the master publish was not found");
      else if (_listenerOf == null || _gameListener == null)
        Note("half on, the game connection cannot be told from a probe, so every clear goes through");
    }

    static void Note(string text)
    {
      Debug.LogWarning("[CCNetcode] comrades presence: " + text);
    }

    // A one-line status of what was resolved and what this has done.
    public static string Report()
    {
      Bind();
      return "comrades presence: " + (Config.ComradesPresence ? "on" : "off")
        + " publish=" + (_update != null ? "found" : "MISSING")
        + " listener=" + (_listenerOf != null ? "found" : "MISSING")
        + " game_field=" + (_gameListener != null ? _gameListener.Name : "MISSING")
        + " | armed=" + (_armed ? "yes" : "no")
        + " room=\"" + _room + "\" host=" + (_host.Length > 0 ? _host : "-")
        + " clears_passed=" + _passed
        + " clears_suppressed=" + _suppressed
        + " republished=" + _republished;
    }
  }

  // Drives `Presence.Tick` once a second from a hidden object that survives scene loads.
  public sealed class PresenceDriver : MonoBehaviour
  {
    float _next;

    void Update()
    {
      if (Time.realtimeSinceStartup < _next) return;
      _next = Time.realtimeSinceStartup + 1f;
      Presence.Tick();
    }
  }
}
