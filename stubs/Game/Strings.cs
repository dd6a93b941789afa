// Stands in for the game's readable string tables (menu texts, style names, console words): each member holds its own name,
// except where the callers need a working value (the invoked method name, the host:port separator).

public static partial class MenuStrings
{
    public const string ActiveTabStyle = "ActiveTabStyle";
    public const string AnalyticsAction = "AnalyticsAction";
    public const string AnalyticsCategory = "AnalyticsCategory";
    public const string BuyMoneyBadgeStyle = "BuyMoneyBadgeStyle";
    public const string BuyMoneyStyle = "BuyMoneyStyle";
    public const string BuyMoneyText = "BuyMoneyText";
    public const string ClanText = "ClanText";
    public const string ComradsText = "ComradsText";
    public const string CurrentLevelShadowStyle = "CurrentLevelShadowStyle";
    public const string CurrentLevelStyle = "CurrentLevelStyle";
    public const string ExperienceHoverText = "ExperienceHoverText";
    public const string FightText = "FightText";
    public const string FullScreenStyle = "FullScreenStyle";
    public const string HeadquartersText = "HeadquartersText";
    public const string HomeText = "HomeText";
    public const string LevelBadgeText = "LevelBadgeText";
    public const string LevelPanelStyle = "LevelPanelStyle";
    public const string LogoStyle = "LogoStyle";
    public const string MenuEnabledMessage = "MenuEnabledMessage";
    public const string MenuOpenedEvent = "MenuOpenedEvent";
    public const string MoneyPanelStyle = "MoneyPanelStyle";
    public const string MoneyStyle = "MoneyStyle";
    public const string NextLevelShadowStyle = "NextLevelShadowStyle";
    public const string NextLevelStyle = "NextLevelStyle";
    public const string NotificationIcon = "NotificationIcon";
    public const string OptionsStyle = "OptionsStyle";
    public const string PlaceholderName = "PlaceholderName";
    public const string QuickPlayStyle = "QuickPlayStyle";
    public const string QuickPlayText = "QuickPlayText";
    public const string RefreshLogMessage = "RefreshLogMessage";
    public const string RefreshMethodName = "RefreshClanState";
    public const string ShopText = "ShopText";
    public const string SoundOffStyle = "SoundOffStyle";
    public const string SoundOnStyle = "SoundOnStyle";
    public const string StatisticText = "StatisticText";
    public const string TabBarStyle = "TabBarStyle";
    public const string TabStyle = "TabStyle";
    public const string TopBarStyle = "TopBarStyle";
}

public static partial class GUIKeys
{
    public const string CLAN_MESSAGE_FOR_ERROR = "CLAN_MESSAGE_FOR_ERROR";
    public const string ClanWaitForCreationShowText = "ClanWaitForCreationShowText";
    public const string btn_CreateClan_btnCreateClan_Label = "btn_CreateClan_btnCreateClan_Label";
    public const string button_Arm_Normal = "button_Arm_Normal";
    public const string button_Arm_Selected = "button_Arm_Selected";
    public const string button_CreateClan = "button_CreateClan";
    public const string icon_Coin = "icon_Coin";
    public const string icon_button_nitice_friend = "icon_button_nitice_friend";
    public const string label_CreateClan_Title = "label_CreateClan_Title";
    public const string label_com_create_arm_comment_Label = "label_com_create_arm_comment_Label";
    public const string label_comrad_create_armblazon_Label = "label_comrad_create_armblazon_Label";
    public const string label_comrad_create_name_Label = "label_comrad_create_name_Label";
    public const string label_comrad_create_tag_Label = "label_comrad_create_tag_Label";
    public const string lbl_CremtClan_left_money_Label = "lbl_CremtClan_left_money_Label";
    public const string menu_tab_name_CreateClan_Label = "menu_tab_name_CreateClan_Label";
    public const string menu_tab_name_Friends_Label = "menu_tab_name_Friends_Label";
    public const string panel_Arms_Frame = "panel_Arms_Frame";
    public const string panel_CreateClan_Background = "panel_CreateClan_Background";
    public const string panel_Header = "panel_Header";
    public const string panel_Header_Shadow = "panel_Header_Shadow";
    public const string panel_SubBar = "panel_SubBar";
    public const string separator_Horizontal = "separator_Horizontal";
    public const string tab_menu_stile_MainTab = "tab_menu_stile_MainTab";
    public const string tab_menu_stile_MainTabOn = "tab_menu_stile_MainTabOn";
    public const string text_Form_Error = "text_Form_Error";
    public const string text_Form_Hint = "text_Form_Hint";
    public const string text_Form_Label = "text_Form_Label";
    public const string text_Price_Label = "text_Price_Label";
    public const string text_SubBar_Title = "text_SubBar_Title";
    public const string text_max_symbols = "text_max_symbols";
    public const string text_max_symbols1 = "text_max_symbols1";
}

public static partial class Keys
{
    public const string AchievementTab = "AchievementTab";
    public const string CenterLabel = "CenterLabel";
    public const string DisabledMessage = "DisabledMessage";
    public const string MainTab = "MainTab";
    public const string Panel = "Panel";
    public const string RatingTab = "RatingTab";
    public const string TabNormal = "TabNormal";
    public const string TabSelected = "TabSelected";
    public const string WaitMessage = "WaitMessage";
    public const string WeaponTab = "WeaponTab";
}

public static partial class X
{
    public const string bar_items_time = "bar_items_time";
    public const string desc = "desc";
    public const string desc_shop = "desc_shop";
    public const string desc_shop_base_1 = "desc_shop_base_1";
    public const string desc_shop_time = "desc_shop_time";
    public const string desc_shop_upgraded = "desc_shop_upgraded";
    public const string desc_shop_upgraded_1 = "desc_shop_upgraded_1";
    public const string desc_upgraded = "desc_upgraded";
    public const string e = "e";
    public const string header = "header";
    public const string icon_bg = "icon_bg";
    public const string label_no_weapon_upgrade = "label_no_weapon_upgrade";
    public const string separator_horizontal_dark = "separator_horizontal_dark";
    public const string set_bg = "set_bg";
    public const string tab = "tab";
    public const string tab_active = "tab_active";
    public const string tab_all_weapons = "tab_all_weapons";
    public const string tab_upgraded_weapons = "tab_upgraded_weapons";
    public const string use = "use";
}

public static partial class ra
{
    public const string @try = "try";
    public const string BlendWeights1 = "BlendWeights1";
    public const string BlendWeights2 = "BlendWeights2";
    public const string BlendWeights4 = "BlendWeights4";
    public const string CheatMessage = "CheatMessage";
    public const string Cleanup = "Cleanup";
    public const string CloseCameraParam = "CloseCameraParam";
    public const string CommandText = "CommandText";
    public const string ConnectInfo = "ConnectInfo";
    public const string ConnectStatus = "ConnectStatus";
    public const string ConsoleWindowTitle = "ConsoleWindowTitle";
    public const string CopyClipboardArrow = "CopyClipboardArrow";
    public const string CurrSpeed = "CurrSpeed";
    public const string CurrWorldStatus = "CurrWorldStatus";
    public const string CursorVisibleTitle = "CursorVisibleTitle";
    public const string DeathFreeCam = "DeathFreeCam";
    public const string Debug1 = "Debug1";
    public const string DebugOn = "DebugOn";
    public const string Disable = "Disable";
    public const string Enable = "Enable";
    public const string ForceEnable = "ForceEnable";
    public const string GLMonitorText = "GLMonitorText";
    public const string GameHud = "GameHud";
    public const string InputField = "InputField";
    public const string InputYourCommand = "InputYourCommand";
    public const string IpStatus = "IpStatus";
    public const string IsServerNo = "IsServerNo";
    public const string IsServerYes = "IsServerYes";
    public const string LangTag = "LangTag";
    public const string LangTip = "LangTip";
    public const string LockCursorTitle = "LockCursorTitle";
    public const string LogNotAvailable = "LogNotAvailable";
    public const string MasterList = "MasterList";
    public const string NetworkUnsable = "NetworkUnsable";
    public const string NewWorldStatus = "NewWorldStatus";
    public const string NonSpecifyIP = "NonSpecifyIP";
    public const string NotArg = "NotArg";
    public const string NotIPFormat = "NotIPFormat";
    public const string Pg = "Pg";
    public const string PlayerNum = "PlayerNum";
    public const string PlayerNumber = "PlayerNumber";
    public const string Pm = "Pm";
    public const string Preconnect = "Preconnect";
    public const string PrintGameserver = "PrintGameserver";
    public const string PrintMaster = "PrintMaster";
    public const string PrintOption = "PrintOption";
    public const string Quit = "Quit";
    public const string RecentCommand = "RecentCommand";
    public const string RoomPlayerNumber = "RoomPlayerNumber";
    public const string STR_VER = "STR_VER";
    public const string STR_VERTEXT = "STR_VERTEXT";
    public const string SType = "SType";
    public const string ServerStatus = "ServerStatus";
    public const string ServerType = "ServerType";
    public const string StableFitParam = "StableFitParam";
    public const string SysMouse = "SysMouse";
    public const string activeColorSpace = "activeColorSpace";
    public const string alldirspeed = "alldirspeed";
    public const string anisotropicFiltering = "anisotropicFiltering";
    public const string anisotropicFilteringTitle = "anisotropicFilteringTitle";
    public const string antiAliasing = "antiAliasing";
    public const string antiAliasingTitle = "antiAliasingTitle";
    public const string blendWeights = "blendWeights";
    public const string blendWeightsTitle = "blendWeightsTitle";
    public const string bspeed = "bspeed";
    public const string cclose = "cclose";
    public const string close = "close";
    public const string commuservers = "commuservers";
    public const string crs = "crs";
    public const string debugBadWorld = "debugBadWorld";
    public const string debugEnableFps = "debugEnableFps";
    public const string debugEnableRecordManager = "debugEnableRecordManager";
    public const string debugLoadManager = "debugLoadManager";
    public const string desiredColorSpace = "desiredColorSpace";
    public const string explosionforce = "explosionforce";
    public const string fspeed = "fspeed";
    public const string glserver = "glserver";
    public const string gmserver = "gmserver";
    public const string gscr = "gscr";
    public const string jumpdir = "jumpdir";
    public const string jumppower = "jumppower";
    public const string localPlayerSynch = "localPlayerSynch";
    public const string lodBias = "lodBias";
    public const string lodBiasTitle = "lodBiasTitle";
    public const string logContentArrow = "logContentArrow";
    public const string masterTextureLimit = "masterTextureLimit";
    public const string masterTextureLimitTitle = "masterTextureLimitTitle";
    public const string maxQueuedFrames = "maxQueuedFrames";
    public const string maxQueuedFramesTitle = "maxQueuedFramesTitle";
    public const string maximumLODLevel = "maximumLODLevel";
    public const string maximumLODLevelTitle = "maximumLODLevelTitle";
    public const string notFindCmd = "notFindCmd";
    public const string nowSet = "nowSet";
    public const string particleRaycastBudget = "particleRaycastBudget";
    public const string particleRaycastBudgetTitle = "particleRaycastBudgetTitle";
    public const string pixelLightCount = "pixelLightCount";
    public const string pixelLightCountTitle = "pixelLightCountTitle";
    public const string qualityTag = "qualityTag";
    public const string shadowCascades = "shadowCascades";
    public const string shadowCascadesTitle = "shadowCascadesTitle";
    public const string shadowDistance = "shadowDistance";
    public const string shadowDistanceTitle = "shadowDistanceTitle";
    public const string shadowProjection = "shadowProjection";
    public const string shadowProjectionTitle = "shadowProjectionTitle";
    public const string softVegetation = "softVegetation";
    public const string softVegetationTitle = "softVegetationTitle";
    public const string sspeed = "sspeed";
    public const string steAnisotropicFiltering = "steAnisotropicFiltering";
    public const string steAntiAliasing = "steAntiAliasing";
    public const string steBlendWeights = "steBlendWeights";
    public const string steLodBias = "steLodBias";
    public const string steMasterTextureLimit = "steMasterTextureLimit";
    public const string steMaxQueuedFrames = "steMaxQueuedFrames";
    public const string steMaximumLODLevel = "steMaximumLODLevel";
    public const string steParticleRaycastBudget = "steParticleRaycastBudget";
    public const string stePixelLightCount = "stePixelLightCount";
    public const string steSet = "steSet";
    public const string steShadowCascades = "steShadowCascades";
    public const string steShadowDistance = "steShadowDistance";
    public const string steShadowProjection = "steShadowProjection";
    public const string steSoftVegetation = "steSoftVegetation";
    public const string steVSyncCount = "steVSyncCount";
    public const string stextRunSpeedTitle = "stextRunSpeedTitle";
    public const string strsl = "strsl";
    public const string vSyncCount = "vSyncCount";
    public const string vSyncCountTitle = "vSyncCountTitle";
}

public static partial class Common
{
    public const string ConnectedLog = "ConnectedLog";
    public const string DefaultAppName = "DefaultAppName";
    public const string EventCodeLogFormat = "EventCodeLogFormat";
    public const string FriendListLog = "FriendListLog";
    public const string PortSeparator = ":";
}

public static partial class ErrorMessages
{
    public const string ActorPropertiesError = "ActorPropertiesError";
    public const string GamePropertiesError = "GamePropertiesError";
    public const string RaiseEventError = "RaiseEventError";
}

public static partial class SoundList
{
    public const string SoundTypeEffect = "SoundTypeEffect";
    public const string SoundTypeMusic = "SoundTypeMusic";
}
