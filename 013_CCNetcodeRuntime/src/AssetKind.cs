/// <summary>
/// Byte asset kinds numbered downward from 155 to 149, so zero has no name.
/// </summary>
internal enum AssetKind : byte {
	GliderID = 155,
	PaintID = 154,
	ActorID = 153,
	CombatPlayer = 152,
	TextureID = 151,
	RuntimeTextureLoader = 150,
	MaterialID = 149
}
