using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CCNetcodeRuntime
{
  // Puts the mesh renderers of every player on the map's light probes, so characters are
  // lit by the map's light rather than left out of it.
  //
  // Only renderers that use no probes and have no lightmap of their own are switched on;
  // everything else is left as the map authored it.
  public static class ProbeLight
  {
    static Type _player;
    static Type _manager;
    static bool _bound;
    static bool _unavailable;
    static bool _told;
    static int _switched;

    static readonly List<Renderer> Found = new List<Renderer>(256);

    public static void Reset()
    {
      _switched = 0;
      _told = false;
    }

    public static void Tick()
    {
      if (_unavailable) return;
      try
      {
        if (!_bound)
        {
          _bound = true;
          _player = Game.Find("CombatPlayer");
          _manager = Game.Find("PlayerManager");
          if (_player == null || _manager == null)
          {
            _unavailable = true;
            Debug.LogWarning("[CCNetcode] probe light: off, " + (_player == null ? "CombatPlayer" : "PlayerManager") + " not found");
            return;
          }
        }

        int before = _switched;
        Walk(UnityEngine.Object.FindObjectsOfType(_player));
        Walk(UnityEngine.Object.FindObjectsOfType(_manager));
        if (!_told && _switched > before)
        {
          _told = true;
          LightProbes probes = LightmapSettings.lightProbes;
          Debug.Log("[CCNetcode] probe light: " + _switched + " renderers on light probes, the map has "
            + (probes != null ? probes.count : 0) + " probes");
        }
      }
      catch (Exception ex)
      {
        _unavailable = true;
        Debug.LogWarning("[CCNetcode] probe light: off (" + ex.Message + ")");
      }
    }

    static void Walk(UnityEngine.Object[] roots)
    {
      for (int i = 0; roots != null && i < roots.Length; i++)
      {
        Component root = roots[i] as Component;
        if (root == null) continue;
        root.GetComponentsInChildren<Renderer>(true, Found);
        for (int j = 0; j < Found.Count; j++)
        {
          Renderer rend = Found[j];
          if (rend.lightProbeUsage != LightProbeUsage.Off) continue;
          if (!(rend is MeshRenderer) && !(rend is SkinnedMeshRenderer)) continue;
          // Not lightmapped: no index, or one of the engine's reserved "none" values.
          if (rend.lightmapIndex < 0 || rend.lightmapIndex >= 65534)
          {
            rend.lightProbeUsage = LightProbeUsage.BlendProbes;
            _switched++;
          }
        }
        Found.Clear();
      }
    }
  }
}
