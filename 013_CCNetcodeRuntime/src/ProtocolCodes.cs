/// <summary>
/// Byte constants in three groups: 101 to 107 without 104, 43 to 57 with gaps, and 61 to 63. They
/// are internal, so only this assembly sees them. Because they are const, each value is compiled
/// into the code that uses it.
/// </summary>
public static class ProtocolCodes {
	internal const byte Code101 = 101;
	internal const byte Code102 = 102;
	internal const byte Code103 = 103;
	internal const byte Code105 = 105;
	internal const byte Code106 = 106;
	internal const byte Code107 = 107;

	internal const byte Code43 = 43;
	internal const byte Code45 = 45;
	internal const byte Code46 = 46;
	internal const byte Code49 = 49;
	internal const byte Code50 = 50;
	internal const byte Code52 = 52;
	internal const byte Code53 = 53;
	internal const byte Code54 = 54;
	internal const byte Code55 = 55;
	internal const byte Code56 = 56;
	internal const byte Code57 = 57;

	internal const byte Code61 = 61;
	internal const byte Code62 = 62;
	internal const byte Code63 = 63;
}
