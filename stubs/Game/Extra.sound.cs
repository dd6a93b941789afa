// Stands in for the game's sounds and its kill streak: the Sounds folder's clips the sound player loads and the
// footsteps 013's warm-up asks for (blank placeholders), and the kill the game counts: a kill by the local fighter adds
// one to his series, and after the game's own streak voices the runtime's announcer hears of it (013's hook).
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SoundManager
{
    [ModuleInitializer]
    internal static void Blank()
    {
        foreach (string name in Names.Concat(CCNetcodeRuntime.WarmUp.SoundNames())) StandIn.Assets["Sounds/" + name] = () => AudioClip.Create(name, 0, 1, 44100, false);
    }
}

public partial class PlayerManager
{
    // Event 95: a kill, the killer as its actor; key 68 the zone hit.
    internal static void Killed(int actor, Hashtable data)
    {
        PlayerManager m = Instance;
        if (m == null) return;
        m.hasKills = true;
        if (m.LocalPlayer == null || actor != m.LocalPlayer.playerID) return;
        m.killSeries++;
        CCNetcodeRuntime.Announcer.AfterStreak(m, m.killSeries, data != null && data.ContainsKey((byte)68) ? System.Convert.ToInt32(data[(byte)68]) : 0);
    }
}
