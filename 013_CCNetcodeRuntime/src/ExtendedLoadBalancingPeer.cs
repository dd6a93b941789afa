using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Peer that sends property updates and events to the members of a room.
/// </summary>
public class ExtendedLoadBalancingPeer : LoadBalancingPeerBase
{
    public ExtendedLoadBalancingPeer(PeerListener listener, bool option)
        : base(listener, option)
    {
    }

    public ExtendedLoadBalancingPeer(PeerListener listener)
        : base(listener, true)
    {
    }

    /// <summary>
    /// Sets custom properties of an actor in the room.
    /// </summary>
    /// <returns>If the operation could be sent to the server</returns>
    public virtual bool SetActorProperties(int actorNumber, System.Collections.Hashtable properties, bool broadcast, byte channel)
    {
        try
        {
            Dictionary<byte, object> dictionary = new Dictionary<byte, object>();
            dictionary.Add(251, properties ?? new Hashtable());
            dictionary.Add(254, (object)actorNumber);
            if (broadcast)
            {
                dictionary.Add(250, true);
            }
            return OpCustom(252, dictionary, true, channel);
        }
        catch (Exception ex)
        {
            Debug.LogError((object)(ErrorMessages.ActorPropertiesError + ((object)ex).ToString()));
            return false;
        }
    }

    public bool OpRaiseEvent(byte eventCode, System.Collections.Hashtable eventData, bool sendReliable)
    {
        try
        {
            Dictionary<byte, object> dictionary = new Dictionary<byte, object>();
            if ((object)eventData != null)
            {
                dictionary.Add(245, (object)eventData);
            }
            dictionary.Add(244, (object)eventCode);
            return OpCustom(253, dictionary, sendReliable, 0);
        }
        catch (Exception ex)
        {
            Debug.LogError((object)(ErrorMessages.RaiseEventError + ((object)ex).ToString()));
            return false;
        }
    }

    /// <summary>
    /// Sets custom properties of an actor in the room.
    /// </summary>
    /// <returns>If the operation could be sent to the server</returns>
    public virtual bool OpSetPropertiesOfActor(int actorNumber, System.Collections.Hashtable properties, bool broadcast, byte channel)
    {
        try
        {
            Dictionary<byte, object> dictionary = new Dictionary<byte, object>();
            dictionary.Add(251, properties ?? new Hashtable());
            dictionary.Add(254, (object)actorNumber);
            if (broadcast)
            {
                dictionary.Add(250, true);
            }
            return OpCustom(252, dictionary, true, channel);
        }
        catch (Exception ex)
        {
            Debug.LogError((object)(ErrorMessages.ActorPropertiesError + ((object)ex).ToString()));
            return false;
        }
    }

    /// <summary>
    /// Update the game's custom properties.
    /// </summary>
    /// <returns>If the operation could be sent to the server</returns>
    public virtual bool SetGameProperties(System.Collections.Hashtable properties, bool broadcast, byte channel)
    {
        try
        {
            Dictionary<byte, object> dictionary = new Dictionary<byte, object>();
            dictionary.Add(251, properties ?? new Hashtable());
            if (broadcast)
            {
                dictionary.Add(250, true);
            }
            return OpCustom(252, dictionary, true, channel);
        }
        catch (Exception ex)
        {
            Debug.LogError((object)(ErrorMessages.GamePropertiesError + ((object)ex).ToString()));
            return false;
        }
    }

    /// <summary>
    /// Update the game's custom properties.
    /// </summary>
    /// <returns>If the operation could be sent to the server</returns>
    public virtual bool OpSetPropertiesOfGame(System.Collections.Hashtable properties, bool broadcast, byte channel)
    {
        try
        {
            Dictionary<byte, object> dictionary = new Dictionary<byte, object>();
            dictionary.Add(251, properties ?? new Hashtable());
            if (broadcast)
            {
                dictionary.Add(250, true);
            }
            return OpCustom(252, dictionary, true, channel);
        }
        catch (Exception ex)
        {
            Debug.LogError((object)(ErrorMessages.GamePropertiesError + ((object)ex).ToString()));
            return false;
        }
    }

    /// <summary>
    /// Request the specified event to be send to members in a room
    /// </summary>
    /// <returns>If the operation could be sent to the server</returns>
    public bool RaiseEvent(byte eventCode, System.Collections.Hashtable eventData, bool sendReliable)
    {
        try
        {
            Dictionary<byte, object> dictionary = new Dictionary<byte, object>();
            if ((object)eventData != null)
            {
                dictionary.Add(245, (object)eventData);
            }
            dictionary.Add(244, (object)eventCode);
            return OpCustom(253, dictionary, sendReliable, 0);
        }
        catch (Exception ex)
        {
            Debug.LogError((object)(ErrorMessages.RaiseEventError + ((object)ex).ToString()));
            return false;
        }
    }
}
