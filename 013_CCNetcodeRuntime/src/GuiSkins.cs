/*
 * Each public property lazily loads one GUISkin from Resources the first time it is read and keeps
 * it in a matching private static field, so later reads return the same cached object. The
 * resource path for every skin comes from a field of 扸. A load that finds nothing leaves the field
 * null, so the next read tries again instead of caching the failure. The Load...Skin methods at
 * the end only forward to these properties, so either route reaches the same instance. No call
 * order is required between them.
 */
using UnityEngine;

public class ep
{
	/// <summary>
	/// Cache slot for Ico; it stays null until Ico is first read and is then shared by every
	/// caller.
	/// </summary>
	private static GUISkin ico;
	
	public static GUISkin Ico
	{
		get
		{
			// Unity's overloaded null test also treats a destroyed asset as null, so a skin that
			// was unloaded or destroyed is loaded again here.
			if(ico == null)
			{
				// Resources.Load returns null for a missing path, and the cast passes that null
				// through; an asset of another type at that path makes the cast throw
				// InvalidCastException.
				ico = (GUISkin)Resources.Load( 扸.州 );
			}
			
			return ico;
		}
	}

	/// <summary>
	/// Every field below follows the same pattern as ico: one cache slot per skin, filled only by
	/// its own property.
	/// </summary>
	private static GUISkin battleIco;

	public static GUISkin BattleIco{
	get{
				if(battleIco == null)
				{
					battleIco = (GUISkin)Resources.Load(扸.工);
				}
				return battleIco;
				}
	}

	private static GUISkin battleIcoWeapon;

	public static GUISkin BattleIcoWeapon{
	get{
				if(battleIcoWeapon == null)
				{
					battleIcoWeapon = (GUISkin)Resources.Load(扸.巫);
				}
				return battleIcoWeapon;
				}
	}

	private static GUISkin battleBackground;

	/// <summary>
	/// Reads and fills battleBackground, the field declared just above, under this property name.
	/// </summary>
	public static GUISkin BattleBackgound{
	get{
				if(battleBackground == null)
				{
					battleBackground = (GUISkin)Resources.Load(扸.巟);
				}
				return battleBackground;
				}
	}
	
	private static GUISkin background;

	/// <summary>
	/// Reads and fills background; callers reach it through this property or through
	/// LoadBackgroundSkin.
	/// </summary>
	public static GUISkin Backgound{
	get{
				if(background == null)
				{
					background = (GUISkin)Resources.Load(扸.巪);
				}
				return background;
				}
	}

	private static GUISkin button;

	public static GUISkin Button{
	get{
				if(button == null)
				{
					button = (GUISkin)Resources.Load(扸.巣);
				}
				return button;
				}
	}

	private static GUISkin separators;

	public static GUISkin Separators{
	get{
				if(separators == null)
				{
					separators = (GUISkin)Resources.Load(扸.巜);
				}
				return separators;
				}
	}

	private static GUISkin text;

	public static GUISkin Text{
	get{
					if(text == null)
					{
						text = (GUISkin)Resources.Load(扸.巭);
					}
					return text;
				}
	}

	private static GUISkin battleText;

	public static GUISkin BattleText{
	get{
					if(battleText == null)
					{
						battleText = (GUISkin)Resources.Load(扸.巢);
					}
					return battleText;
				}
	}

	private static GUISkin partsGear;

	public static GUISkin PartsGear{
	get{
					if(partsGear == null)
					{
						partsGear = (GUISkin)Resources.Load(扸.左);
					}
					return partsGear;
				}
	}
	private static GUISkin partsWeapon;

	public static GUISkin PartsWeapon{
	get{
				if(partsWeapon == null)
				{
					partsWeapon = (GUISkin)Resources.Load(扸.巙);
				}
				return partsWeapon;
				}
	}

	private static GUISkin main;

	public static GUISkin Main{
	get{
					if(main == null)
					{
						main = (GUISkin)Resources.Load(扸.巛);
					}
					return main;
				}
	}

	private static GUISkin label;

	public static GUISkin Label{
	get{
				if(label == null)
				{
					label = (GUISkin)Resources.Load(扸.巠);
				}
				return label;
				}
	}

	private static GUISkin progressBar;

	public static GUISkin ProgressBar{
	get{
				if(progressBar == null)
				{
					progressBar = (GUISkin)Resources.Load(扸.巚);
				}
				return progressBar;
				}
	}

	private static GUISkin hover;

	public static GUISkin Hover{
	get{
					if(hover == null)
					{
						hover = (GUISkin)Resources.Load(扸.巬);
					}
					return hover;
				}
	}

	private static GUISkin battle;

	public static GUISkin Battle{
	get{
					if(battle == null)
					{
						battle = (GUISkin)Resources.Load(扸.川);
					}
					return battle;
				}
	}
	
	private static GUISkin dropDownList;

	public static GUISkin DropDownList{
	get{
					if(dropDownList == null)
					{
						dropDownList = (GUISkin)Resources.Load(扸.巧);
					}
					return dropDownList;
				}
	}

	private static GUISkin mainMenuCameraFix;

	public static GUISkin MainMenuCameraFix{
	get{
					if(mainMenuCameraFix == null)
					{
						mainMenuCameraFix = (GUISkin)Resources.Load(扸.巡);
					}
					return mainMenuCameraFix;
				}
	}
	
	private static GUISkin battleFrags;

	/// <summary>
	/// A null battleFrags here means either that the property was never read or that the last load
	/// found nothing at the path in 扸.巨.
	/// </summary>
	public static GUISkin BattleFrags{
	get{
					if(battleFrags == null)
					{
						battleFrags = (GUISkin)Resources.Load(扸.巨);
					}
					return battleFrags;
				}
	}

	private static GUISkin statsLeague;

	public static GUISkin StatsLeague{
	get{
					if(statsLeague == null)
					{
						statsLeague = (GUISkin)Resources.Load(扸.巩);
					}
					return statsLeague;
				}
	}
	private static GUISkin debugSkin;

	public static GUISkin DebugSkin{
	get{
					if(debugSkin == null)
					{
						debugSkin = (GUISkin)Resources.Load(扸.巤);
					}
					return debugSkin;
				}
	}

	/// <summary>
	/// Each Load...Skin method only returns the matching property, so calling it performs the same
	/// lazy load and hands back the same cached instance.
	/// </summary>
	public static GUISkin LoadIcoSkin() { return Ico; }

	public static GUISkin LoadBattleIcoSkin() { return BattleIco; }

	public static GUISkin LoadBattleIcoWeaponSkin() { return BattleIcoWeapon; }

	public static GUISkin LoadBackgroundSkin() { return Backgound; }

	public static GUISkin LoadBattleBackgroundSkin() { return BattleBackgound; }

	public static GUISkin LoadButtonSkin() { return Button; }

	public static GUISkin LoadSeparatorsSkin() { return Separators; }

	public static GUISkin LoadTextSkin() { return Text; }

	public static GUISkin LoadBattleTextSkin() { return BattleText; }

	public static GUISkin LoadPartsGearSkin() { return PartsGear; }

	public static GUISkin LoadPartsWeaponSkin() { return PartsWeapon; }

	public static GUISkin LoadMainSkin() { return Main; }

	public static GUISkin LoadLabelSkin() { return Label; }

	public static GUISkin LoadProgressBarSkin() { return ProgressBar; }

	public static GUISkin LoadHoverSkin() { return Hover; }

	public static GUISkin LoadBattleSkin() { return Battle; }

	public static GUISkin LoadDropDownListSkin() { return DropDownList; }

	public static GUISkin LoadMainMenuCameraFixSkin() { return MainMenuCameraFix; }

	public static GUISkin LoadBattleFragsSkin() { return BattleFrags; }

	public static GUISkin LoadStatsLeagueSkin() { return StatsLeague; }

	/// <summary>
	/// Last forwarder; it returns DebugSkin with the same load-once behaviour as every other skin.
	/// </summary>
	public static GUISkin LoadDebugSkin() { return DebugSkin; }
}
