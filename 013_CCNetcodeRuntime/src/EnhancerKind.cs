/// <summary>
/// Byte enhancer kinds in three runs: player 1 to 5, clan 10 to 12 and anti-impact 30 to 36. The
/// AntiImpact names from 30 to 35 follow DamageType Fire through Biohazard in the same order.
/// </summary>
public enum EnhancerKind : byte
{
	None = 0,
	Kamikaze = 1,
	Exp = 2,
	ReducedDamageFall = 3,
	DisableDominationIcon = 4,
	ReducedDamageItSelf = 5,
	ClanExp = 10,
	ClanReducedSoundFriend = 11,
	ClanDisableDamageLauncher = 12,
	AntiImpactFire = 30,
	AntiImpactBlood = 31,
	AntiImpactPoison = 32,
	AntiImpactElectro = 33,
	AntiImpactFrost = 34,
	AntiImpactBiohazard = 35,
	AntiImpactSlow = 36
}
