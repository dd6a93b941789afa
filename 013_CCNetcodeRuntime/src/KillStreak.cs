/// <summary>
/// Int kill streak kinds 0 to 16 with no gaps, where None is the default value.
/// </summary>
public enum KillStreak : int {
	None = 0,
	FirstBlood = 1,
	HeadShot = 2,
	NutShot = 3,
	Revenge = 4,
	DoubleKill = 5,
	TripleKill = 6,
	KillingFour = 7,
	Bloodthirsty5X = 8,
	Ruthless10X = 9,
	Brutal15X = 10,
	Heartless20X = 11,
	Fierce25X = 12,
	Irrepressible25Plus = 13,
	OmeletteMaster = 14,
	HeadSeries = 15,
	LeaderKiller = 16
}
