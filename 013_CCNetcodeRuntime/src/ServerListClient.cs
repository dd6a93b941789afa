/*
 * Sends server-list requests over the shared lobby connection and turns the events that come back
 * into state changes and calls on other lobby handlers. Each request is addressed to serverAddress
 * joined by the port separator to the first port, and it registers photonEventListener as the
 * callback, so replies come back through that switch. Codes that end a session clear isConnecting
 * and IsConnected, code 255 sets IsConnected, and most other codes hand ActorID and Data to the
 * ServerItemManager singleton. HandleServerEvent carries the same per-code handling as
 * photonEventListener.
 */
using UnityEngine;

public class ServerListClient : ServerClientBase
{
  /// <summary>
  /// Only the server name and port list vary between instances; every other argument to the base
  /// constructor is fixed here.
  /// </summary>
  public ServerListClient(string serverName, int[] portList)
    : base(string.Empty, serverName, portList, Common.DefaultAppName, 0, 10000)
  {
  }

  /// <summary>
  /// Only ports[0] is used, so an empty port list throws IndexOutOfRangeException, and
  /// LobbyConnection.Connection must already be set. The bool returned is whatever
  /// ServerListSendRequest reports.
  /// </summary>
  public bool RequestServerList(MessageCodeServerList code, System.Collections.Hashtable parameters) => LobbyConnection.Connection.ServerListSendRequest(this.serverAddress + Common.PortSeparator + this.ports[0], new LobbyPeer.EventCallback(this.photonEventListener), (byte) code, parameters);

  protected override void photonEventListener(EventData eventData)
  {
    byte code = eventData.Code;
    // Every event is logged through LogError before dispatch, including codes that no case
    // handles.
    Debug.LogError((object) string.Format(Common.EventCodeLogFormat, (object) code));
    switch (code)
    {
      // Code 75 tears down this client and then the shared lobby connection as well. The null and
      // Connected checks skip that second step when there is no live shared connection.
      case 75:
        this.isConnecting = false;
        this.IsConnected = false;
        this.Disconnect();
        if (LobbyConnection.Connection == null || !LobbyConnection.Connection.Connected)
          break;
        LobbyConnection.Connection.Disconnect();
        break;
      // Code 82 drops only this client and leaves the shared lobby connection open.
      case 82:
        this.isConnecting = false;
        this.IsConnected = false;
        this.Disconnect();
        break;
      // Code 104 clears the flags without calling Disconnect and then passes this client to the
      // item listener, if one is set.
      case 104:
        this.isConnecting = false;
        this.IsConnected = false;
        if (this.ServerItemListener != null)
          this.serverItemListener(this);
        break;
      case 209:
        CommonMethod.OnServerRequest(eventData.Data);
        break;
      case 211:
        // The sender's ActorID goes along with the payload so the manager can tell which user the
        // update belongs to.
        int actorId1 = eventData.ActorID;
        ServerItemManager.Instance.OnUserUpdateGameState(actorId1, eventData.Data);
        break;
      case 212:
        int actorId2 = eventData.ActorID;
        ServerItemManager.Instance.OnUserLeavesLobby(actorId2, eventData.Data);
        break;
      case 213:
        int actorId3 = eventData.ActorID;
        ServerItemManager.Instance.OnUserJoinsLobby(actorId3, eventData.Data);
        break;
      case 214:
        // Chat-list and server-list payloads carry no actor, so only Data is forwarded.
        ServerItemManager.Instance.OnChatList(eventData.Data);
        break;
      case 217:
        int actorId4 = eventData.ActorID;
        ServerItemManager.Instance.OnChatMessage(actorId4, eventData.Data);
        break;
      case 219:
        int actorId5 = eventData.ActorID;
        ServerItemManager.Instance.OnFriendRemove(actorId5, eventData.Data);
        break;
      case 220:
        int actorId6 = eventData.ActorID;
        ServerItemManager.Instance.OnFriendDecline(actorId6, eventData.Data);
        break;
      case 221:
        int actorId7 = eventData.ActorID;
        ServerItemManager.Instance.OnFriendConfirm(actorId7, eventData.Data);
        break;
      case 222:
        int actorId8 = eventData.ActorID;
        ServerItemManager.Instance.OnFriendRequest(actorId8, eventData.Data);
        break;
      case 223:
        ServerItemManager.Instance.OnServerList(eventData.Data);
        break;
      case 224:
        Debug.LogError((object) Common.FriendListLog);
        ServerItemManager.Instance.OnFriendList(eventData.Data);
        break;
      // Code 255 is the only place that sets IsConnected to true. Any code without a case is
      // ignored after logging.
      case 255:
        this.IsConnected = true;
        Debug.LogError((object) Common.ConnectedLog);
        break;
    }
  }

  /// <summary>
  /// Builds the same request as RequestServerList, with the same address rule and the same
  /// callback.
  /// </summary>
  public bool SendRequest(MessageCodeServerList code, System.Collections.Hashtable parameters) => LobbyConnection.Connection.ServerListSendRequest(this.serverAddress + Common.PortSeparator + this.ports[0], new LobbyPeer.EventCallback(this.photonEventListener), (byte) code, parameters);

  /// <summary>
  /// Any change to the per-code handling here has to be matched in photonEventListener, or the two
  /// paths will act differently.
  /// </summary>
  protected virtual void HandleServerEvent(EventData serverEvent)
  {
    byte eventCode = serverEvent.Code;
    Debug.LogError((object) string.Format(Common.EventCodeLogFormat, (object) eventCode));
    switch (eventCode)
    {
      case 75:
        this.isConnecting = false;
        this.IsConnected = false;
        this.Disconnect();
        if (LobbyConnection.Connection != null && LobbyConnection.Connection.Connected)
          LobbyConnection.Connection.Disconnect();
        break;
      case 82:
        this.isConnecting = false;
        this.IsConnected = false;
        this.Disconnect();
        break;
      case 104:
        this.isConnecting = false;
        this.IsConnected = false;
        if (this.ServerItemListener != null)
          this.serverItemListener(this);
        break;
      case 209:
        CommonMethod.OnServerRequest(serverEvent.Data);
        break;
      case 211:
        ServerItemManager.Instance.OnUserUpdateGameState(serverEvent.ActorID, serverEvent.Data);
        break;
      case 212:
        ServerItemManager.Instance.OnUserLeavesLobby(serverEvent.ActorID, serverEvent.Data);
        break;
      case 213:
        ServerItemManager.Instance.OnUserJoinsLobby(serverEvent.ActorID, serverEvent.Data);
        break;
      case 214:
        ServerItemManager.Instance.OnChatList(serverEvent.Data);
        break;
      case 217:
        ServerItemManager.Instance.OnChatMessage(serverEvent.ActorID, serverEvent.Data);
        break;
      case 219:
        ServerItemManager.Instance.OnFriendRemove(serverEvent.ActorID, serverEvent.Data);
        break;
      case 220:
        ServerItemManager.Instance.OnFriendDecline(serverEvent.ActorID, serverEvent.Data);
        break;
      case 221:
        ServerItemManager.Instance.OnFriendConfirm(serverEvent.ActorID, serverEvent.Data);
        break;
      case 222:
        ServerItemManager.Instance.OnFriendRequest(serverEvent.ActorID, serverEvent.Data);
        break;
      case 223:
        ServerItemManager.Instance.OnServerList(serverEvent.Data);
        break;
      case 224:
        Debug.LogError((object) Common.FriendListLog);
        ServerItemManager.Instance.OnFriendList(serverEvent.Data);
        break;
      case 255:
        this.IsConnected = true;
        Debug.LogError((object) Common.ConnectedLog);
        break;
    }
  }
}
