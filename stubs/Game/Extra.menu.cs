// Stands in for the game's menu pieces the runtime's menu and lobby hooks bind to: the lobby controller's connection
// state.
using System;

public partial class MainNetworkController
{
    // Connection from a join until its room or a refusal comes, Wait otherwise.
    public enum NetworkState { None, Connection, Wait }
    public NetworkState State = NetworkState.Wait;
}
