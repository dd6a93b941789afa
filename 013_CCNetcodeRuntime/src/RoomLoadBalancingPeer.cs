using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Peer that joins and leaves rooms and requests the game's properties.
/// </summary>
public class RoomLoadBalancingPeer : ExtendedLoadBalancingPeer
{
    public RoomLoadBalancingPeer(PeerListener listener, bool option)
        : base(listener, option)
    {
    }

    public RoomLoadBalancingPeer(PeerListener listener)
        : base(listener, true)
    {
    }

    /// <summary>
    /// Joins a game room by its name.
    /// </summary>
    /// <returns>If the operation could be send to the server</returns>
    public virtual bool JoinRoom(string roomName)
    {
        return OpJoin(roomName, (System.Collections.Hashtable)null, (System.Collections.Hashtable)null, false);
    }

    /// <summary>Leaves the current game.</summary>
    public virtual bool LeaveRoom(string roomName)
    {
        try
        {
            Dictionary<byte, object> dictionary = new Dictionary<byte, object>();
            dictionary.Add(255, roomName);
            return OpCustom(254, dictionary, true, 0);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Joins a game room by its name.
    /// </summary>
    /// <returns>If the operation could be sent ot the server</returns>
    public virtual bool OpJoin(string roomName)
    {
        return OpJoin(roomName, (System.Collections.Hashtable)null, (System.Collections.Hashtable)null, false);
    }

    /// <summary>
    /// Joins a game room via OpJoin, with all arguments that can be passed to OpJoin.
    /// </summary>
    /// <returns>If the operation could be sent ot the server</returns>
    public virtual bool OpJoin(string roomName, System.Collections.Hashtable gameProperties, System.Collections.Hashtable actorProperties, bool broadcast)
    {
        try
        {
            Dictionary<byte, object> dictionary = new Dictionary<byte, object>();
            dictionary.Add(255, roomName);
            if ((object)actorProperties != null)
            {
                dictionary.Add(249, actorProperties);
            }

            if ((object)gameProperties != null)
            {
                dictionary.Add(248, gameProperties);
            }
            if (broadcast)
            {
                dictionary.Add(250, true);
            }
            return OpCustom(255, dictionary, true, 0);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public virtual bool OpGetPropertiesOfGame(byte[] keys, string name, byte channel)
    {
        try
        {
            Dictionary<byte, object> dictionary = new Dictionary<byte, object>();
            dictionary.Add(251, (byte)1);
            if (keys != null)
            {
                dictionary.Add(248, keys);
                if (!string.IsNullOrEmpty(name))
                {
                    dictionary.Add(255, name);
                }
            }

            return OpCustom(251, dictionary, true, channel);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Joins a game room via OpJoin, with all arguments that can be passed to OpJoin.
    /// </summary>
    /// <returns>If the operation could be sent ot the server</returns>
    public virtual bool JoinRoom(string roomName, System.Collections.Hashtable gameProperties, System.Collections.Hashtable actorProperties, bool broadcast)
    {
        try
        {
            Dictionary<byte, object> dictionary = new Dictionary<byte, object>();
            dictionary.Add(255, roomName);
            if ((object)actorProperties != null)
            {
                dictionary.Add(249, actorProperties);
            }

            if ((object)gameProperties != null)
            {
                dictionary.Add(248, gameProperties);
            }
            if (broadcast)
            {
                dictionary.Add(250, true);
            }
            return OpCustom(255, dictionary, true, 0);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Leaves the current game.</summary>
    public virtual bool OpLeave(string roomName)
    {
        try
        {
            Dictionary<byte, object> dictionary = new Dictionary<byte, object>();
            dictionary.Add(255, roomName);
            return OpCustom(254, dictionary, true, 0);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public virtual bool RequestGameProperties(byte[] keys, string name, byte channel)
    {
        try
        {
            Dictionary<byte, object> dictionary = new Dictionary<byte, object>();
            dictionary.Add(251, (byte)1);
            if (keys != null)
            {
                dictionary.Add(248, keys);
                if (!string.IsNullOrEmpty(name))
                {
                    dictionary.Add(255, name);
                }
            }

            return OpCustom(251, dictionary, true, channel);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
