/*
 * Keeps an in-memory list of muted player ids: Toggle flips an id in or out and reports the new
 * state, and IsMuted reads it. Ids of zero or below are never stored and always read as unmuted.
 */
using System;
using System.Collections;
using UnityEngine;
using CCNetcodeRuntime;

/// <summary>Local mute list.</summary>
public static class CCPlayerMute
{
    private static ArrayList muted = new ArrayList();

    public static bool IsMuted(int playerId)
    {
        return playerId > 0 && muted.Contains(playerId);
    }

    public static bool Toggle(int playerId)
    {
        if (playerId <= 0)
            return false;

        if (muted.Contains(playerId))
        {
            muted.Remove(playerId);
            return false;
        }
        muted.Add(playerId);
        return true;
    }

    public static string ButtonText(int playerId)
    {
        return "MUTE";
    }
}
