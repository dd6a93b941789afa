// Stands in for the game's hit sounds: where a launcher shot lands its impact rings from an effect of its own (gone after
// 2 s, its volume the effects' volume; the local player's own shot with the game's clip where the sound pack has one,
// another's with the pack's: 013's hooks), and a body it hurts is struck on its own source, both through the game's sound
// player.
using UnityEngine;

public partial class EffectManager
{
    void Struck(lb shot, CombatPlayer owner, CombatPlayer affected)
    {
        SoundManager sounds = SoundManager.Instance;
        if (sounds == null) return;
        GameObject impact = new GameObject("Impact");
        impact.transform.position = shot.Origin;
        impact.AddComponent<DeleteAfterSeconds>();
        bool mine = owner != null && PlayerManager.Instance != null && owner == PlayerManager.Instance.LocalPlayer;
        sounds.Play(impact.AddComponent<AudioSource>(), CCNetcodeRuntime.SoundPack.Impact("BulletImpact", mine), SoundManager.Mode.Play);
        impact.AddComponent<AudioSourceVC>();
        if (affected != null) sounds.Play(affected.Audio, CCNetcodeRuntime.SoundPack.SelfHit("Bat_Shot_Enemy", owner, affected), SoundManager.Mode.Play);
    }
}
