/*
 * Lobby operation codes with explicit byte values from 226 down to 208; 225, 223 and 218 have no
 * name.
 */
using System;

public enum LobbyOpCode : byte
{
	UpdateGameStatus = 226,
	FriendList = 224,
	FriendRequest = 222,
	FriendConfirm = 221,
	FriendDecline = 220,
	FriendRemove = 219,
	Chat = 217,
	FriendListRefresh = 216,
	JoinRoom = 215,
	ChatList = 214,
	UserJoinLobby = 213,
	UserLeaveLobby = 212,
	UserUpdateGameState = 211,
	ServerListRefresh = 210,
	Clan = 209,
	Console = 208
}
