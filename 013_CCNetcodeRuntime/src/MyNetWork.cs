/*
 * Runs the client side of a UDP connection to a game server and turns its traffic into listener
 * callbacks and controller events. A `host:port` string starts the connection through netManager,
 * and the connect callback sends a handshake table. Inbound packets are deserialized into
 * Hashtables whose key 244 carries an event code and key 245 a payload table, then routed to
 * lobby, connection, time-sync or per-actor handlers. Service or PollNetwork must be called
 * regularly: each call polls netManager, refreshes local and server time from timeSync, and
 * recomputes the packet-loss percentage every 3 seconds while connected. Outbound tables are
 * serialized into per-instance buffers that both send methods share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using System.Net;
using System.Net.Sockets;

public partial class NEthereal : gd {
	[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
	private jg debugOut;
	[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
	private ji peerState;
	[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
	private int roundTripTime;
	[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
	private int packetLost;
	private const float PacketLossSampleInterval = 3f;
	/// <summary>
	/// Time of the last packet-loss sample, taken from `Time.realtimeSinceStartup`. It is reset to
	/// 0 on connect, so the first poll after connecting samples at once unless the game has run for
	/// less than 3 seconds.
	/// </summary>
	private float lastPacketLossSampleTime;
	/// <summary>
	/// Cumulative netManager counters as they stood at the last sample; the next sample works on
	/// the difference from these values.
	/// </summary>
	private long lastPacketLoss;
	private long lastPacketsReceived;
	[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
	private long serverTimeInMilliSeconds;
	[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
	private long localTimeInMilliSeconds;
	private jl listener;
	protected bool isConnected;
	private gx netManager;
	private hh serverPeer;
	private static string assemblyMD5;
	/// <summary>
	/// Reused for every outbound message; each send truncates it to length 0 first, so one send
	/// must finish before the next one starts.
	/// </summary>
	private MemoryStream sendStream = new MemoryStream();
	private hs dataWriter = new hs();
	private jr timeSync = new jr();
	/// <summary>
	/// Sets the state to Uninitialized and configures netManager with 3 channels before any
	/// connect. Passes itself to gx and never uses `option`.
	/// </summary>
	public NEthereal(jl newListener, bool option) {
		this.set_Listener(newListener);
		this.set_PeerState(ji.Uninitialized);
		this.netManager = new gx(this, null);
		this.netManager.bss = false;
		this.netManager.bsq = true;
		this.netManager.set_ChannelsCount(3);
		this.netManager.bsa = 1;
	}
	[System.Runtime.CompilerServices.SpecialName]
	protected void AssignListener(jl newListener) {
		if (newListener == null) {
			throw new ArgumentNullException(扸.夫);
		}
		this.listener = newListener;
	}
	[System.Runtime.CompilerServices.SpecialName]
	protected void set_Listener(jl newListener) {
		if (newListener == null) {
			throw new ArgumentNullException(扸.夫);
		}
		this.listener = newListener;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public jl get_Listener() {
		return this.listener;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public jg GetDebugOut() {
		return this.debugOut;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public void SetDebugOut(jg level) {
		this.debugOut = level;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public jg get_DebugOut() {
		return this.debugOut;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public void set_DebugOut(jg level) {
		this.debugOut = level;
	}
	[System.Runtime.CompilerServices.SpecialName]
	protected void set_RoundTripTime(int value) {
		this.roundTripTime = value;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public int GetRoundTripTime() {
		return this.roundTripTime;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public int get_RoundTripTime() {
		return this.roundTripTime;
	}
	/// <summary>
	/// Polls netManager first, so events received since the last call are handled before the
	/// timestamps and loss figures are refreshed. Any exception from the refresh is logged and not
	/// thrown to the caller.
	/// </summary>
	public virtual void Service() {
		this.netManager.PollEvents();
		try {
			this.UpdateTimestamps();
			// Samples only while connected and when at least 3 seconds have passed. For example,
			// last sample at 10.0 and now 13.2 gives 3.2 ≥ 3, so a new sample is taken.
			bool flag = this.isConnected && Time.realtimeSinceStartup - this.lastPacketLossSampleTime >= 3f;
			if (flag) {
				this.lastPacketLossSampleTime = Time.realtimeSinceStartup;
				this.UpdatePacketLossPercent();
			}
		} catch (Exception ex) {
			UnityEngine.Debug.LogError(扸.夬 + ex.ToString());
		}
	}
	/// <summary>
	/// Runs the same steps as Service: poll, refresh timestamps, then a packet-loss sample at most
	/// once per 3 seconds.
	/// </summary>
	public virtual void PollNetwork() {
		this.netManager.PollEvents();
		try {
			this.UpdateTimestamps();
			bool flag = this.isConnected && Time.realtimeSinceStartup - this.lastPacketLossSampleTime >= 3f;
			if (flag) {
				this.lastPacketLossSampleTime = Time.realtimeSinceStartup;
				this.UpdatePacketLossPercent();
			}
		} catch (Exception ex) {
			UnityEngine.Debug.LogError(扸.夬 + ex.ToString());
		}
	}
	/// <summary>
	/// Expects exactly `host:port`. An address containing more colons, such as an IPv6 literal,
	/// splits into more than two parts and is rejected. Returns true once the attempt has started;
	/// HandlePeerConnected or OnPeerConnected later marks the peer as connected. `appId` is not
	/// read.
	/// </summary>
	public virtual bool ConnectToServer(string serverAddress, string appId) {
		if (string.IsNullOrEmpty(serverAddress)) {
			this.SafeDebugReturn(jg.ERROR, 扸.夾);
			return false;
		}
		try {
			string[] array = serverAddress.Split(new char[]{ ':' });
			if (array.Length != 2) {
				this.SafeDebugReturn(jg.ERROR, 扸.夿);
				return false;
			}
			string text = array[0];
			// A non-numeric port throws here. The catch then sets the state to Disconnected and
			// returns false.
			int num = int.Parse(array[1]);
			this.netManager.Start();
			this.serverPeer = this.netManager.Connect(text, num, 扸.奀);
			// Sets the loss baselines to netManager's current counters, so the first sample counts
			// only traffic from this connection.
			this.ResetPacketLossSampling();
			this.set_PeerState(ji.Connecting);
			return true;
		} catch (Exception ex) {
			this.SafeDebugReturn(jg.ERROR, 扸.奁 + ex.Message);
			this.set_PeerState(ji.Disconnected);
			this.isConnected = false;
			return false;
		}
	}
	[System.Runtime.CompilerServices.SpecialName]
	public jl GetListener() {
		return this.listener;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public long GetLocalTimeInMilliSeconds() {
		return this.localTimeInMilliSeconds;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public void SetLocalTimeInMilliSeconds(long value) {
		this.localTimeInMilliSeconds = value;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public long get_LocalTimeInMilliSeconds() {
		return this.localTimeInMilliSeconds;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public void set_LocalTimeInMilliSeconds(long value) {
		this.localTimeInMilliSeconds = value;
	}
	[System.Runtime.CompilerServices.SpecialName]
	protected void SetRoundTripTime(int value) {
		this.roundTripTime = value;
	}
	/// <summary>
	/// Takes the outer message, not the payload. If MainNetworkController has no instance, it
	/// reports an error and stops. A message without key 245, or whose key 245 is not a Hashtable,
	/// is ignored.
	/// </summary>
	public void DispatchLobbyEvent(int eventCode, Hashtable message) {
		if (MainNetworkController.get_Instance() == null) {
			this.SafeDebugReturn(jg.ERROR, 扸.夭);
			return;
		}
		// Key 245 is looked up as a boxed int. A Hashtable compares boxed byte and int keys as
		// different, so a payload stored under `(byte)245` would not be found.
		if (message == null || !message.ContainsKey(245)) {
			return;
		}
		Hashtable hashtable = message[245] as Hashtable;
		if (hashtable == null) {
			return;
		}
		// Code 125 goes straight to the listener as an event with Code 255. Its parameters are 249
		// = payload and 254 = 0, and it bypasses the connection-event path.
		if (eventCode == 125) {
			EtherealEventData eventData = new EtherealEventData();
			eventData.Code = 255;
			eventData.Parameters[249] = hashtable;
			eventData.Parameters[254] = 0;
			this.get_Listener().OnEvent(eventData);
			return;
		}
		jt connectionEvent = new jt();
		// The cast truncates codes above 255 in an unchecked context; for example, 280 becomes 24.
		connectionEvent.set_Code((byte)eventCode);
		connectionEvent.set_Data(hashtable);
		// The payload keys are boxed bytes. Key 1 becomes the return code, converted with
		// Convert.ToInt16 when it is not already a short; key 2 becomes the message, or an empty
		// string when the value is null.
		if (hashtable.ContainsKey((byte)1)) {
			object obj = hashtable[(byte)1];
			if (obj is short) {
				connectionEvent.set_ReturnCode((short)obj);
			} else {
				connectionEvent.set_ReturnCode(Convert.ToInt16(obj));
			}
		}
		if (hashtable.ContainsKey((byte)2)) {
			object obj2 = hashtable[(byte)2];
			connectionEvent.set_Message((obj2 == null) ? string.Empty : obj2.ToString());
		}
		MainNetworkController.get_Instance().onConnectionEvent(connectionEvent);
	}
	/// <summary>
	/// Marks the peer connected and sends the handshake. The handshake's 245 table carries key 1 =
	/// ccid, key 2 = hwid and key 3 = the assembly hash, sent reliable-ordered on channel 0. The
	/// listener then gets Connect, and MainNetworkController refreshes its room list.
	/// </summary>
	public void HandlePeerConnected(hh peer) {
		this.isConnected = true;
		this.set_PeerState(ji.Connected);
		this.SafeDebugReturn(jg.INFO, 扸.夶);
		Hashtable hashtable = new Hashtable();
		// Key 244 is the event-code slot, the same key OnNetworkReceive reads on inbound tables.
		hashtable[244] = 280;
		Hashtable hashtable2 = new Hashtable();
		hashtable2[1] = ie.get_ccid();
		hashtable2[2] = ie.get_hwid();
		hashtable2[3] = NEthereal.get_AssemblyMD5();
		hashtable[245] = hashtable2;
		this.triggerServerEvent(扸.夷, hashtable, gn.ReliableOrdered, (byte)0);
		this.SafeOnStatusChanged(jh.Connect);
		MainNetworkController.get_Instance().UpdateRoomList();
	}
	/// <summary>
	/// Reports Disconnect before tearing down. Disconnect only acts while isConnected is true or
	/// the state is Connecting, so a repeated call does nothing.
	/// </summary>
	public void HandlePeerDisconnected(hh peer, gc info) {
		this.SafeOnStatusChanged(jh.Disconnect);
		this.Disconnect();
	}
	public void OnPeerDisconnected(hh peer, gc info) {
		this.SafeOnStatusChanged(jh.Disconnect);
		this.Disconnect();
	}
	/// <summary>
	/// Uses channel 0.
	/// </summary>
	public virtual bool OpCustom(byte operationCode, Dictionary<byte, object> parameters, bool sendReliable) {
		return this.OpCustom(operationCode, parameters, sendReliable, 0);
	}
	/// <summary>
	/// Listener exceptions are logged rather than rethrown, so a failing handler cannot abort the
	/// caller's network processing.
	/// </summary>
	protected void SafeOnEvent(EtherealEventData eventData) {
		try {
			if (this.get_Listener() != null) {
				this.get_Listener().OnEvent(eventData);
			}
		} catch (Exception ex) {
			UnityEngine.Debug.LogError(扸.夻 + ex.ToString());
		}
	}
	protected void ReportEvent(EtherealEventData eventData) {
		try {
			if (this.get_Listener() != null) {
				this.get_Listener().OnEvent(eventData);
			}
		} catch (Exception ex) {
			UnityEngine.Debug.LogError(扸.夻 + ex.ToString());
		}
	}
	/// <summary>
	/// Reads the times before calling `timeSync.Update()`, so the stored values reflect timeSync's
	/// state as of the previous update.
	/// </summary>
	protected void UpdateTimestamps() {
		try {
			this.set_LocalTimeInMilliSeconds(this.timeSync.get_LocalTimeInMilliSeconds());
			if (this.timeSync.get_IsTimeSynced()) {
				this.set_ServerTimeInMilliSeconds(this.timeSync.get_ServerTimeInMilliSeconds());
			}
			this.timeSync.Update();
		} catch (Exception ex) {
			UnityEngine.Debug.LogError(扸.奅 + ex.ToString());
		}
	}
	/// <summary>
	/// Falls back to a Unity warning when there is no listener, and logs an exception thrown by the
	/// listener instead of propagating it.
	/// </summary>
	protected void SafeDebugReturn(jg level, string text) {
		try {
			if (this.get_Listener() != null) {
				this.get_Listener().DebugReturn(level, text);
			} else {
				UnityEngine.Debug.LogWarning(扸.央 + text);
			}
		} catch (Exception ex) {
			UnityEngine.Debug.LogError(扸.夯 + ex.ToString());
		}
	}
	protected void ReportDebug(jg level, string text) {
		try {
			if (this.get_Listener() != null) {
				this.get_Listener().DebugReturn(level, text);
			} else {
				UnityEngine.Debug.LogWarning(扸.央 + text);
			}
		} catch (Exception ex) {
			UnityEngine.Debug.LogError(扸.夯 + ex.ToString());
		}
	}
	/// <summary>
	/// Clears the reported loss to 0 and sets the baselines to netManager's current totals, or to 0
	/// when there is no netManager. It is called on connect and disconnect so that samples never
	/// span two sessions.
	/// </summary>
	private void ResetPacketLossSampling() {
		this.set_PacketLost(0);
		this.lastPacketLossSampleTime = 0f;
		if (this.netManager != null) {
			hj statistics = this.netManager.bsp;
			this.lastPacketLoss = statistics.get_PacketLoss();
			this.lastPacketsReceived = statistics.get_PacketsReceived();
			return;
		}
		this.lastPacketLoss = 0L;
		this.lastPacketsReceived = 0L;
	}
	/// <summary>
	/// Computes loss as a whole percentage over the interval since the last sample, then moves the
	/// baselines forward. With no packets received in that interval, the loss reads 0.
	/// </summary>
	private void UpdatePacketLossPercent() {
		if (this.netManager == null) {
			return;
		}
		hj statistics = this.netManager.bsp;
		long num = statistics.get_PacketLoss() - this.lastPacketLoss;
		long num2 = statistics.get_PacketsReceived() - this.lastPacketsReceived;
		if (num2 > 0L) {
			// Integer division truncates. For example, loss rising from 10 to 25 (15) while
			// received packets rise from 200 to 500 (300) gives 15 × 100 / 300 = 5. A loss of 1
			// over 300 gives 0.
			long num3 = num * 100L / num2;
			// The clamp keeps the result within 0–100 even when more packets are lost than
			// received, or when a counter goes backwards.
			if (num3 > 100L) {
				num3 = 100L;
			}
			if (num3 < 0L) {
				num3 = 0L;
			}
			this.set_PacketLost((int)num3);
		} else {
			this.set_PacketLost(0);
		}
		this.lastPacketLoss = statistics.get_PacketLoss();
		this.lastPacketsReceived = statistics.get_PacketsReceived();
	}
	[System.Runtime.CompilerServices.SpecialName]
	public void set_ServerTimeInMilliSeconds(long value) {
		this.serverTimeInMilliSeconds = value;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public void SetServerTimeInMilliSeconds(long value) {
		this.serverTimeInMilliSeconds = value;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public long get_ServerTimeInMilliSeconds() {
		return this.serverTimeInMilliSeconds;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public long GetServerTimeInMilliSeconds() {
		return this.serverTimeInMilliSeconds;
	}
	/// <summary>
	/// Uses the same guarding as SafeDebugReturn: a warning with the status when there is no
	/// listener, and a logged error if the listener throws.
	/// </summary>
	protected void SafeOnStatusChanged(jh statusCode) {
		try {
			if (this.get_Listener() != null) {
				this.get_Listener().OnStatusChanged(statusCode);
			} else {
				UnityEngine.Debug.LogWarning(扸.奂 + statusCode.ToString());
			}
		} catch (Exception ex) {
			UnityEngine.Debug.LogError(扸.奃 + ex.ToString());
		}
	}
	protected void ReportStatusChanged(jh statusCode) {
		try {
			if (this.get_Listener() != null) {
				this.get_Listener().OnStatusChanged(statusCode);
			} else {
				UnityEngine.Debug.LogWarning(扸.奂 + statusCode.ToString());
			}
		} catch (Exception ex) {
			UnityEngine.Debug.LogError(扸.奃 + ex.ToString());
		}
	}
	[System.Runtime.CompilerServices.SpecialName]
	protected void set_PacketLost(int value) {
		this.packetLost = value;
	}
	[System.Runtime.CompilerServices.SpecialName]
	protected void SetPacketLost(int value) {
		this.packetLost = value;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public int get_PacketLost() {
		return this.packetLost;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public int GetPacketLost() {
		return this.packetLost;
	}
	[System.Runtime.CompilerServices.SpecialName]
	protected void set_PeerState(ji state) {
		this.peerState = state;
	}
	[System.Runtime.CompilerServices.SpecialName]
	protected void SetPeerState(ji state) {
		this.peerState = state;
	}
	/// <summary>
	/// Behaves like ConnectToServer, except that the split happens before the try block. Only port
	/// parsing and the netManager calls are inside the catch.
	/// </summary>
	public virtual bool Connect(string serverAddress, string appId) {
		if (string.IsNullOrEmpty(serverAddress)) {
			this.SafeDebugReturn(jg.ERROR, 扸.夾);
			return false;
		}
		string[] array = serverAddress.Split(new char[]{':'});
		if (array.Length != 2) {
			this.SafeDebugReturn(jg.ERROR, 扸.夿);
			return false;
		}
		string serverAddress2 = array[0];
		try {
			int port = int.Parse(array[1]);
			this.netManager.Start();
			this.serverPeer = this.netManager.Connect(serverAddress2, port, 扸.奀);
			this.ResetPacketLossSampling();
			this.set_PeerState(ji.Connecting);
			return true;
		} catch (Exception ex) {
			this.SafeDebugReturn(jg.ERROR, 扸.奁 + ex.Message);
			this.set_PeerState(ji.Disconnected);
			this.isConnected = false;
			return false;
		}
	}
	[System.Runtime.CompilerServices.SpecialName]
	public ji GetPeerState() {
		return this.peerState;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public ji get_PeerState() {
		return this.peerState;
	}
	/// <summary>
	/// Stops netManager, logging a failure of Stop without aborting. It then clears Presence, marks
	/// the peer Disconnected and resets the loss sampling. Listener status is not reported here;
	/// the disconnect callbacks do that before calling this.
	/// </summary>
	public virtual void Disconnect() {
		if (this.isConnected || this.peerState == ji.Connecting) {
			try {
				this.netManager.Stop();
			} catch (Exception ex) {
				this.SafeDebugReturn(jg.ERROR, 扸.夵 + ex.Message);
			}
			CCNetcodeRuntime.Presence.Clear(string.Empty, string.Empty, 0, 0, this);
			this.isConnected = false;
			this.set_PeerState(ji.Disconnected);
			this.ResetPacketLossSampling();
		}
	}

			// 用来处理服务器发来的数据
	public void OnNetworkReceive(
		hh peer, gv reader, gn deliveryMethod) {
		try {
			// The reader is recycled right after its bytes are taken, so the rest of this method
			// reads only the `data` array.
			byte[] data = reader.GetRemainingBytes();
			reader.Recycle();
			using (MemoryStream memoryStream = new MemoryStream(data)) {
				// The first byte is a type code that tells jq.Deserialize how to read the rest of
				// the stream. An empty packet makes ReadByte return -1, which the cast turns into
				// 255.
				byte num = (byte)memoryStream.ReadByte();
				object obj = jq.Deserialize(memoryStream, num);
				Hashtable hashtable = obj as Hashtable;
				if (hashtable != null) {
					// Both branches can fire for the same table: a table with key 244 is
					// dispatched as an event, and a table with key 99 is also passed to
					// PlayerManager.
					if (hashtable.ContainsKey(244)) {
						object obj2 = hashtable[244];
						int eventCode = Convert.ToInt32(obj2);
						this.triggerClientEvent(eventCode, hashtable);
					}
					if (hashtable.ContainsKey(99)) {
						PlayerManager.get_Instance().InitEnemysServer(hashtable);
					}
				} else {
					UnityEngine.Debug.LogError(扸.夼);
				}
			}
			return;
		} catch (Exception ex) {
			this.SafeDebugReturn(jg.ERROR, 扸.夽 + ex.Message);
		}
	}
	/// <summary>
	/// Only reports the socket error; the connection state is left unchanged.
	/// </summary>
	public void OnNetworkError(IPEndPoint endPoint, SocketError socketError) {
		this.SafeDebugReturn(jg.ERROR, 扸.夲 + socketError.ToString());
	}
	public void HandleNetworkError(IPEndPoint endPoint, SocketError socketError) {
		this.SafeDebugReturn(jg.ERROR, 扸.夲 + socketError.ToString());
	}
	public void OnNetworkLatencyUpdate(hh peer, int latency) {
	}
	/// <summary>
	/// Performs the same handshake and state changes as HandlePeerConnected.
	/// </summary>
	public void OnPeerConnected(hh peer) {
		this.isConnected = true;
		this.set_PeerState(ji.Connected);
		this.SafeDebugReturn(jg.INFO, 扸.夶);
		Hashtable hashtable = new Hashtable();
		hashtable[244] = 280;
		Hashtable hashtable2 = new Hashtable();
		hashtable2[1] = ie.get_ccid();
		hashtable2[2] = ie.get_hwid();
		hashtable2[3] = NEthereal.get_AssemblyMD5();
		hashtable[245] = hashtable2;
		this.triggerServerEvent(扸.夷, hashtable, gn.ReliableOrdered, (byte)0);
		this.SafeOnStatusChanged(jh.Connect);
		MainNetworkController.get_Instance().UpdateRoomList();
	}
	public void HandleNetworkLatencyUpdate(hh peer, int latency) {
	}
	public void HandleConnectionRequest(fz request) {
	}
	public virtual bool SendOperation(byte operationCode, Dictionary<byte, object> parameters, bool sendReliable) {
		return this.OpCustom(operationCode, parameters, sendReliable, 0);
	}
	/// <summary>
	/// Nothing is sent to the server. While connected, it builds a response locally with ReturnCode
	/// 0 and an empty parameter dictionary in place of null, and hands it to the listener.
	/// `sendReliable` and `channelId` are not read.
	/// </summary>
	public virtual bool SendOperation(byte operationCode, Dictionary<byte, object> parameters, bool sendReliable, byte channelId) {
		if (!this.isConnected || this.serverPeer == null) {
			this.SafeDebugReturn(jg.ERROR, 扸.夰);
			return false;
		}
		try {
			EtherealResponse response = new EtherealResponse();
			response.OperationCode = operationCode;
			response.ReturnCode = 0;
			response.Parameters = ((parameters == null) ? new Dictionary<byte, object>() : parameters);
			this.SafeOnOperationResponse(response);
			return true;
		} catch (Exception ex) {
			this.SafeDebugReturn(jg.ERROR, 扸.失 + ex.Message);
		}
		return false;
	}

	/// <summary>
	/// Adds three steps before the same routing as DispatchLobbyEvent. Model4Env.Ensure runs first.
	/// When the named foreign type resolves, its static LobbyCode method may replace eventCode.
	/// MapTicket.OnLobbyEvent then sees the resulting code and the raw message, before the
	/// MainNetworkController and key-245 checks.
	/// </summary>
	public void triggerLobbyEvent(int eventCode, Hashtable message) {
		CCNetcodeRuntime.Model4Env.Ensure();
		Type routing = CCNetcodeRuntime.Game.Foreign("CCStableTest.RoomSettingsRouting", "CCHitregV3");
		// LobbyCode is invoked by reflection with a null target, so it must be static, take (int,
		// Hashtable) and return an int-castable value; otherwise this throws to the caller.
		if (routing != null) eventCode = (int)routing.GetMethod("LobbyCode").Invoke(null, new object[]{ eventCode, message });
		CCNetcodeRuntime.MapTicket.OnLobbyEvent(eventCode, message);
		if (MainNetworkController.get_Instance() == null) {
			this.SafeDebugReturn(jg.ERROR, 扸.夭);
			return;
		}
		if (message == null || !message.ContainsKey(245)) {
			return;
		}
		Hashtable hashtable = message[245] as Hashtable;
		if (hashtable == null) {
			return;
		}
		if (eventCode == 125) {
			EtherealEventData eventData = new EtherealEventData();
			eventData.Code = 255;
			eventData.Parameters[249] = hashtable;
			eventData.Parameters[254] = 0;
			this.get_Listener().OnEvent(eventData);
			return;
		}
		jt connectionEvent = new jt();
		connectionEvent.set_Code((byte)eventCode);
		connectionEvent.set_Data(hashtable);
		if (hashtable.ContainsKey((byte)1)) {
			object obj = hashtable[(byte)1];
			if (obj is short) {
				connectionEvent.set_ReturnCode((short)obj);
			} else {
				connectionEvent.set_ReturnCode(Convert.ToInt16(obj));
			}
		}
		if (hashtable.ContainsKey((byte)2)) {
			object obj2 = hashtable[(byte)2];
			connectionEvent.set_Message((obj2 == null) ? string.Empty : obj2.ToString());
		}
		MainNetworkController.get_Instance().onConnectionEvent(connectionEvent);
	}
	/// <summary>
	/// Routes one decoded server table. Without a PlayerManager instance, everything takes the
	/// lobby path. Otherwise codes 82 and 555 get special handling, and any message whose outer
	/// table holds key 777 is forwarded to NetworkManager as an event for that actor. Exceptions
	/// are logged, not rethrown.
	/// </summary>
	public void DispatchClientEvent(int eventCode, Hashtable message) {
		try {
			if (PlayerManager.get_Instance() == null) {
				this.triggerLobbyEvent(eventCode, message);
				return;
			}
			if (message == null || !message.ContainsKey(245)) {
				return;
			}
			Hashtable hashtable = message[245] as Hashtable;
			if (hashtable == null) {
				return;
			}
			// Code 82 builds the same connection event as the lobby path: return code from payload
			// key 1 and message from payload key 2. It goes to MainNetworkController and returns.
			if (eventCode == 82) {
				jt connectionEvent = new jt();
				connectionEvent.set_Code(82);
				connectionEvent.set_Data(hashtable);
				if (hashtable.ContainsKey((byte)1)) {
					object obj = hashtable[(byte)1];
					if (obj is short) {
						connectionEvent.set_ReturnCode((short)obj);
					} else {
						connectionEvent.set_ReturnCode(Convert.ToInt16(obj));
					}
				}
				if (hashtable.ContainsKey((byte)2)) {
					object obj2 = hashtable[(byte)2];
					connectionEvent.set_Message((obj2 == null) ? string.Empty : obj2.ToString());
				}
				MainNetworkController.get_Instance().onConnectionEvent(connectionEvent);
				return;
			}
			// Time-sync reply. Unlike the byte keys used elsewhere, the server time is read from
			// payload key 1 as a boxed int. There is no return after this block, so a 555 message
			// that also holds key 777 is forwarded as an actor event as well.
			if (eventCode == 555) {
				long serverTime;
				try {
					serverTime = Convert.ToInt64(hashtable[1]);
				} catch (Exception ex) {
					UnityEngine.Debug.LogError(扸.夳 + ex.Message);
					return;
				}
				this.timeSync.SyncWithServerTime(serverTime);
				if (this.serverPeer != null) {
					// Uses the peer's ping as the round-trip time and takes a loss sample now.
					// Restarting the 3-second timer then stops Service from sampling again right
					// away.
					this.set_RoundTripTime(this.serverPeer.get_Ping());
					this.UpdatePacketLossPercent();
					this.lastPacketLossSampleTime = Time.realtimeSinceStartup;
				}
				this.UpdateTimestamps();
			}
			// Code 100 is forwarded only when key 777 is present. The actor id comes from the
			// outer message, while the event data is the 245 payload.
			if (eventCode == 100) {
				if (message.ContainsKey(777)) {
					object actorValue = message[777];
					int actorId = Convert.ToInt32(actorValue);
					short subCode = (short)hashtable[(byte)239];
					jt actorEvent = new jt();
					actorEvent.set_ActorID(actorId);
					actorEvent.set_Code((byte)eventCode);
					actorEvent.set_Data(hashtable);
					NetworkManager.get_Instance().onConnectionEvent(actorEvent);
				}
			} else if (message.ContainsKey(777)) {
				int actorId2 = Convert.ToInt32(message[777]);
				jt actorEvent2 = new jt();
				actorEvent2.set_ActorID(actorId2);
				actorEvent2.set_Code((byte)eventCode);
				actorEvent2.set_Data(hashtable);
				NetworkManager.get_Instance().onConnectionEvent(actorEvent2);
			}
		} catch (Exception ex2) {
			UnityEngine.Debug.LogError(扸.头 + ex2.Message);
		}
	}
	/// <summary>
	/// Synthesizes a local response in the same way as SendOperation with a channel; nothing goes
	/// over the network.
	/// </summary>
	public virtual bool OpCustom(byte operationCode, Dictionary<byte, object> parameters, bool sendReliable, byte channelId) {
		if (!this.isConnected || this.serverPeer == null) {
			this.SafeDebugReturn(jg.ERROR, 扸.夰);
			return false;
		}
		try {
			EtherealResponse response = new EtherealResponse();
			response.OperationCode = operationCode;
			response.ReturnCode = 0;
			response.Parameters = ((parameters == null) ? new Dictionary<byte, object>() : parameters);
			this.SafeOnOperationResponse(response);
			return true;
		} catch (Exception ex) {
			this.SafeDebugReturn(jg.ERROR, 扸.失 + ex.Message);
		}
		return false;
	}
	/// <summary>
	/// Replaces null Parameters with an empty dictionary before the listener sees the response. A
	/// null response or a missing listener is skipped silently.
	/// </summary>
	protected void SafeOnOperationResponse(EtherealResponse response) {
		try {
			if (this.get_Listener() != null && response != null) {
				if (response.Parameters == null) {
					response.Parameters = new Dictionary<byte, object>();
				}
				this.get_Listener().OnOperationResponse(response);
			}
		} catch (Exception ex) {
			UnityEngine.Debug.LogError(扸.奄 + ex.ToString());
		}
	}
	protected void ReportOperationResponse(EtherealResponse response) {
		try {
			if (this.get_Listener() != null && response != null) {
				if (response.Parameters == null) {
					response.Parameters = new Dictionary<byte, object>();
				}
				this.get_Listener().OnOperationResponse(response);
			}
		} catch (Exception ex) {
			UnityEngine.Debug.LogError(扸.奄 + ex.ToString());
		}
	}
	/// <summary>
	/// Decodes and dispatches inbound packets in the same steps as OnNetworkReceive.
	/// </summary>
	public void HandleNetworkReceive(hh peer, gv reader, gn deliveryMethod) {
		try {
			byte[] array = reader.GetRemainingBytes();
			reader.Recycle();
			using (MemoryStream memoryStream = new MemoryStream(array)) {
				byte num = (byte)memoryStream.ReadByte();
				object obj = jq.Deserialize(memoryStream, num);
				Hashtable hashtable = obj as Hashtable;
				if (hashtable != null) {
					if (hashtable.ContainsKey(244)) {
						object obj2 = hashtable[244];
						int eventCode = Convert.ToInt32(obj2);
						this.triggerClientEvent(eventCode, hashtable);
					}
					if (hashtable.ContainsKey(99)) {
						PlayerManager.get_Instance().InitEnemysServer(hashtable);
					}
				} else {
					UnityEngine.Debug.LogError(扸.夼);
				}
			}
			return;
		} catch (Exception ex) {
			this.SafeDebugReturn(jg.ERROR, 扸.夽 + ex.Message);
		}
	}
	// 发送消息给服务端, 也是用来发送给服务端的消息的.
	public void triggerServerEvent(string eventName, Hashtable message, gn deliveryMethod = gn.ReliableOrdered, byte channel = 0) {
		// Logs an error and drops the message when not connected. The table is serialized with jq,
		// copied into dataWriter and sent on the given channel and delivery method. `eventName` is
		// not read.
		if (!this.isConnected || this.serverPeer == null) {
			UnityEngine.Debug.LogError(扸.奆);
			return;
		}
		try {
			// Truncating instead of allocating reuses the stream, so ToArray returns only this
			// message's bytes.
			this.sendStream.SetLength(0L);
			jq.Serialize(this.sendStream, message, true);
			byte[] array = this.sendStream.ToArray();
			 this.dataWriter.Reset();
        	this.dataWriter.Put(array);
			this.serverPeer.Send(this.dataWriter, channel, deliveryMethod);
		} catch (Exception ex) {
			UnityEngine.Debug.LogError(扸.奇 + ex.Message);
		}
	}
	/// <summary>
	/// Hashes one file found by two path segments under Application.dataPath with MD5. Each byte of
	/// the 16-byte result is appended as text using a fixed format string. A missing file, or any
	/// error, yields an empty string.
	/// </summary>
	private static string ComputeAssemblyMD5() {
		string result;
		try {
			string path = Path.Combine(Path.Combine(Application.dataPath, 扸.夸), 扸.夹);
			if (!File.Exists(path)) {
				result = string.Empty;
			} else {
				byte[] inputBuffer = File.ReadAllBytes(path);
				byte[] array = MD5.Create().ComputeHash(inputBuffer);
				StringBuilder stringBuilder = new StringBuilder(32);
				for (int i = 0; i < array.Length; i++) {
					stringBuilder.Append(array[i].ToString(扸.夺));
				}
				result = stringBuilder.ToString();
			}
		} catch {
			result = string.Empty;
		}
		return result;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public static string get_AssemblyMD5() {
		// Caches on first use. An empty result is cached as well, because it is non-null, so a
		// missing file is not looked up again.
		if (assemblyMD5 != null) {
			return assemblyMD5;
		}
		assemblyMD5 = NEthereal.ComputeAssemblyMD5();
		return assemblyMD5;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public static string GetAssemblyHash() {
		if (assemblyMD5 != null) {
			return assemblyMD5;
		}
		assemblyMD5 = NEthereal.ComputeAssemblyMD5();
		return assemblyMD5;
	}
	/// <summary>
	/// Uses the same guarded teardown as Disconnect.
	/// </summary>
	public virtual void DisconnectFromServer() {
		if (this.isConnected || this.peerState == ji.Connecting) {
			try {
				this.netManager.Stop();
			} catch (Exception ex) {
				this.SafeDebugReturn(jg.ERROR, 扸.夵 + ex.Message);
			}
			CCNetcodeRuntime.Presence.Clear(string.Empty, string.Empty, 0, 0, this);
			this.isConnected = false;
			this.set_PeerState(ji.Disconnected);
			this.ResetPacketLossSampling();
		}
	}
	public void OnConnectionRequest(fz request) {
	}
	/// <summary>
	/// Serializes and sends in the same way as triggerServerEvent, using the same shared buffers.
	/// </summary>
	public void SendServerEvent(string eventName, Hashtable message, gn deliveryMethod = gn.ReliableOrdered, byte channel = 0) {
		if (!this.isConnected || this.serverPeer == null) {
			UnityEngine.Debug.LogError(扸.奆);
			return;
		}
		try {
			this.sendStream.SetLength(0L);
			jq.Serialize(this.sendStream, message, true);
			byte[] array = this.sendStream.ToArray();
		 	this.dataWriter.Reset();
        	this.dataWriter.Put(array);
			this.serverPeer.Send(this.dataWriter, channel, deliveryMethod);
		} catch (Exception ex) {
			UnityEngine.Debug.LogError(扸.奇 + ex.Message);
		}
	}
	/// <summary>
	/// Uses the same time refresh as UpdateTimestamps.
	/// </summary>
	protected void RefreshTimestamps() {
		try {
			this.set_LocalTimeInMilliSeconds(this.timeSync.get_LocalTimeInMilliSeconds());
			if (this.timeSync.get_IsTimeSynced()) {
				this.set_ServerTimeInMilliSeconds(this.timeSync.get_ServerTimeInMilliSeconds());
			}
			this.timeSync.Update();
		} catch (Exception ex) {
			UnityEngine.Debug.LogError(扸.奅 + ex.ToString());
		}
	}
}
/// <summary>
/// Holds an operation result passed to the listener. `DefaultMember("Item")` makes get_Item and
/// set_Item its byte-keyed indexer over Parameters.
/// </summary>
[DefaultMember("Item")]
public class EtherealResponse {
    public byte OperationCode;
    public short ReturnCode;
    public string DebugMessage;
    public Dictionary<byte, object> Parameters = new Dictionary<byte, object>();
    [System.Runtime.CompilerServices.SpecialName]
	public object get_Item(byte key) {
		// Returns null for a missing key instead of throwing, so a key that is absent and a key
		// stored with a null value look the same to callers.
		return Parameters.TryGetValue(key, out object value) ? value : null;
	}
    [System.Runtime.CompilerServices.SpecialName]
	public void set_Item(byte key, object value) {
		Parameters[key] = value;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public object GetParameter(byte key) {
		object result;
		if (this.Parameters.TryGetValue(key, out result)) {
			return result;
		}
		return null;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public void SetParameter(byte key, object value) {
		this.Parameters[key] = value;
	}
}
/// <summary>
/// Holds an event passed to the listener's OnEvent. Its byte-keyed indexer and accessors return
/// null for missing keys.
/// </summary>
[DefaultMember("Item")]
public class EtherealEventData {
    public byte Code;
    public Dictionary<byte, object> Parameters = new Dictionary<byte, object>();

	[System.Runtime.CompilerServices.SpecialName]
	public void set_Item(byte key, object value) {
		this.Parameters[key] = value;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public object get_Item(byte key) {
		object result;
		if (this.Parameters.TryGetValue(key, out result)) {
			return result;
		}
		return null;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public object GetParameter(byte key) {
		object result;
		if (this.Parameters.TryGetValue(key, out result)) {
			return result;
		}
		return null;
	}
	[System.Runtime.CompilerServices.SpecialName]
	public void SetParameter(byte key, object value) {
		this.Parameters[key] = value;
	}
}
