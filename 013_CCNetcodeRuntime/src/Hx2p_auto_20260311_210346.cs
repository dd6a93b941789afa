/// <summary>
/// Writes integers and floating-point numbers into a caller's byte array at a given offset, lowest
/// byte first. Every public method hands its value to one of three byte-writing overloads, which
/// write 2, 4 or 8 bytes. Unsigned values are cast to the signed type of the same width, which
/// keeps the bit pattern. Floats reach those overloads through structs whose fields overlap. No
/// method checks bounds, so the caller must leave room for the full width.
/// </summary>
public static class LittleEndianWriter {
public static void WriteUInt16(byte[] buffer, int offset, ushort value) {
// The cast to short selects the 2-byte overload. Without it, the ushort would widen to int and
// four bytes would be written.
WriteLittleEndian(buffer, offset, ((short)(value)));
}
/// <summary>
/// Writes bytes offset through offset+3, so 0x12345678 is stored as 78 56 34 12. A buffer that is
/// too short throws IndexOutOfRangeException after the earlier bytes are already written.
/// </summary>
private static void WriteLittleEndian(byte[] buffer, int offset, int value) {
buffer[offset] = ((byte)(value)); 
buffer[(offset + 1)] = ((byte)((value >> 8))); 
buffer[(offset + 2)] = ((byte)((value >> 16))); 
buffer[(offset + 3)] = ((byte)((value >> 24)));
}
/// <summary>
/// Each cast keeps only the low 8 bits, so sign extension from the shift does no harm: -2 (0xFFFE)
/// becomes FE FF.
/// </summary>
public static void WriteLittleEndian(byte[] buffer, int offset, short value) {
buffer[offset] = ((byte)(value)); 
buffer[(offset + 1)] = ((byte)((value >> 8)));
}
/// <summary>
/// Both fields start at byte 0, so storing a double in Value and reading Bits yields its IEEE 754
/// pattern. For example, 1.0 gives 0x3FF0000000000000, written as 00 00 00 00 00 00 F0 3F.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
private struct DoubleBits {
[System.Runtime.InteropServices.FieldOffset(0)]
public ulong Bits;
[System.Runtime.InteropServices.FieldOffset(0)]
public double Value;
}
public static void WriteDouble(byte[] buffer, int offset, double value) {
    LittleEndianWriter.DoubleBits bits = default(LittleEndianWriter.DoubleBits);
    bits.Value = value;
WriteLittleEndian(buffer, offset, bits.Bits);
}
public static void WriteInt16(byte[] buffer, int offset, short value) {
WriteLittleEndian(buffer, offset, value);
}
/// <summary>
/// The same overlap for float: 1.0f reads back as Bits 0x3F800000 and is written as 00 00 80 3F.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
private struct SingleBits {
[System.Runtime.InteropServices.FieldOffset(0)]
public int Bits;
[System.Runtime.InteropServices.FieldOffset(0)]
public float Value;
}
public static void GetBytes(byte[] buffer, int offset, float value) {
    LittleEndianWriter.SingleBits bits = default(LittleEndianWriter.SingleBits);
    bits.Value = value;
WriteLittleEndian(buffer, offset, bits.Bits);
}
public static void GetBytes(byte[] buffer, int offset, ushort value) {
WriteLittleEndian(buffer, offset, ((short)(value)));
}
/// <summary>
/// Needs eight bytes of room, from offset through offset+7.
/// </summary>
private static void WriteLittleEndian(byte[] buffer, int offset, ulong value) {
buffer[offset] = ((byte)(value)); 
buffer[(offset + 1)] = ((byte)((value >> 8))); 
buffer[(offset + 2)] = ((byte)((value >> 16))); 
buffer[(offset + 3)] = ((byte)((value >> 24))); 
buffer[(offset + 4)] = ((byte)((value >> 32))); 
buffer[(offset + 5)] = ((byte)((value >> 40))); 
buffer[(offset + 6)] = ((byte)((value >> 48))); 
buffer[(offset + 7)] = ((byte)((value >> 56)));
}
public static void GetBytes(byte[] buffer, int offset, long value) {
WriteLittleEndian(buffer, offset, ((ulong)(value)));
}
public static void WriteInt32(byte[] buffer, int offset, int value) {
WriteLittleEndian(buffer, offset, value);
}
public static void GetBytes(byte[] buffer, int offset, uint value) {
WriteLittleEndian(buffer, offset, ((int)(value)));
}
public static void WriteInt64(byte[] buffer, int offset, long value) {
WriteLittleEndian(buffer, offset, ((ulong)(value)));
}
public static void WriteUInt64(byte[] buffer, int offset, ulong value) {
WriteLittleEndian(buffer, offset, value);
}
public static void WriteUInt32(byte[] buffer, int offset, uint value) {
WriteLittleEndian(buffer, offset, ((int)(value)));
}
public static void GetBytes(byte[] buffer, int offset, short value) {
WriteLittleEndian(buffer, offset, value);
}
public static void WriteSingle(byte[] buffer, int offset, float value) {
    LittleEndianWriter.SingleBits bits = default(LittleEndianWriter.SingleBits);
    bits.Value = value;
WriteLittleEndian(buffer, offset, bits.Bits);
}
/// <summary>
/// Writes the same 2-byte layout as the short overload, inline rather than through a call.
/// </summary>
public static void WriteInt16Compact(byte[] buffer, int offset, short value) {
buffer[offset] = ((byte)(value)); 
buffer[(offset + 1)] = ((byte)((value >> 8)));
}
public static void GetBytes(byte[] buffer, int offset, int value) {
WriteLittleEndian(buffer, offset, value);
}
public static void GetBytes(byte[] buffer, int offset, double value) {
    LittleEndianWriter.DoubleBits bits = default(LittleEndianWriter.DoubleBits);
    bits.Value = value;
WriteLittleEndian(buffer, offset, bits.Bits);
}
public static void GetBytes(byte[] buffer, int offset, ulong value) {
WriteLittleEndian(buffer, offset, value);
}
}
