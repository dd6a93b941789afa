/*
 * Encodes values into a MemoryStream as a one-byte type tag followed by a payload, and decodes
 * them back when given that tag. Write and Serialize choose an encoder from the value's runtime
 * type. Numbers use BitConverter bytes, strings and byte arrays carry an Int32 length prefix, and
 * containers recurse through Serialize for their items. Decoding is driven by the caller, which
 * reads the tag byte and passes it to Deserialize or Read; these dispatch to the reader for that
 * tag, which reads the payload. Types without a dedicated tag go under 255 as their
 * assembly-qualified name plus Unity JsonUtility JSON, and are rebuilt by resolving that name.
 * Most private helpers come in Serialize/Write and Deserialize/Read pairs with identical bodies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds no state, so the stream's Position is the only thing carried between calls, and values
/// must be decoded in the same order they were written.
/// </summary>
public static class ValueSerializer
{
	/// <summary>
	/// Tag 0 marks null and carries no payload; in object arrays it marks a null element. The
	/// methods below write these tags as numeric literals equal to these constants, so changing a
	/// tag means changing each matching literal as well.
	/// </summary>
	private const byte TypeNull = 0;

	private const byte TypeByte = 98;

	private const byte TypeBool = 111;

	private const byte TypeShort = 107;

	private const byte TypeInt = 105;

	private const byte TypeLong = 108;

	private const byte TypeFloat = 102;

	private const byte TypeDouble = 100;

	private const byte TypeString = 115;

	private const byte TypeHashtable = 104;

	private const byte TypeDictionary = 68;

	private const byte TypeByteArray = 120;

	private const byte TypeArray = 121;

	private const byte TypeObjectArray = 122;

	private const byte TypeDateTime = 116;

	/// <summary>
	/// Marks a value with no dedicated tag; its payload is a type name and JSON. GetTypeCode also
	/// returns it for any type it does not match.
	/// </summary>
	private const byte TypeUnknown = 255;

	/// <summary>
	/// Writes the value's tag when writeTypeCode is true, then its payload; with false only the
	/// payload is written, so the reader must learn the tag elsewhere, as container element, key
	/// and value tags provide. Example: the int 5 with a tag takes 5 bytes, 105 then the four
	/// BitConverter bytes.
	/// </summary>
	public static void Write(MemoryStream stream, object value, bool writeTypeCode = true)
	{
		// Null has no payload, so with writeTypeCode false nothing at all is written for it.
		if (value == null)
		{
			if (writeTypeCode)
			{
				stream.WriteByte(0);
			}
			return;
		}
		if (value is byte)
		{
			SerializeByte(stream, (byte)value, writeTypeCode);
		}
		else if (value is bool)
		{
			SerializeBool(stream, (bool)value, writeTypeCode);
		}
		else if (value is short)
		{
			SerializeShort(stream, (short)value, writeTypeCode);
		}
		else if (value is int)
		{
			SerializeInt(stream, (int)value, writeTypeCode);
		}
		else if (value is long)
		{
			SerializeLong(stream, (long)value, writeTypeCode);
		}
		else if (value is float)
		{
			SerializeFloat(stream, (float)value, writeTypeCode);
		}
		else if (value is double)
		{
			SerializeDouble(stream, (double)value, writeTypeCode);
		}
		else if (value is string)
		{
			SerializeString(stream, (string)value, writeTypeCode);
		}
		else if (value is DateTime)
		{
			SerializeDateTime(stream, (DateTime)value, writeTypeCode);
		}
		else if (value is byte[])
		{
			// byte[] is tested before Array because it is also an Array; this gives it the compact
			// length-plus-raw-bytes form instead of per-element encoding.
			SerializeByteArray(stream, (byte[])value, writeTypeCode);
		}
		else if (value is Array)
		{
			SerializeArray(stream, (Array)value, writeTypeCode);
		}
		else if (value is Hashtable)
		{
			// Hashtable is matched before IDictionary, so it keeps its own per-entry tagged form
			// rather than the Dictionary layout.
			SerializeHashtable(stream, (Hashtable)value, writeTypeCode);
		}
		else if (value is IDictionary)
		{
			SerializeDictionary(stream, (IDictionary)value, writeTypeCode);
		}
		else if (value is dz)
		{
			// Values of these five types are cast to byte and sent under the byte tag, so they
			// decode as a plain byte and the reader has to cast them back itself.
			SerializeByte(stream, (byte)(dz)value, writeTypeCode);
		}
		else if (value is du)
		{
			SerializeByte(stream, (byte)(du)value, writeTypeCode);
		}
		else if (value is eb)
		{
			SerializeByte(stream, (byte)(eb)value, writeTypeCode);
		}
		else if (value is mm)
		{
			SerializeByte(stream, (byte)(mm)value, writeTypeCode);
		}
		else if (value is ca)
		{
			SerializeByte(stream, (byte)(ca)value, writeTypeCode);
		}
		else if (value is Enum)
		{
			// Any other enum is converted to its underlying integral type and serialized as that,
			// so an int-backed enum reads back as an int.
			Serialize(stream, Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())), writeTypeCode);
		}
		else if (value is IList)
		{
			// Arrays are caught above, so this covers other lists such as List<T>; they are copied
			// into an object[] and written in the object array form, each element carrying its own
			// tag.
			SerializeObjectArray(stream, new ArrayList((IList)value).ToArray(), writeTypeCode);
		}
		else
		{
			if (writeTypeCode)
			{
				// Tag 255, then the type name and JSON written by SerializeUnknownObject.
				stream.WriteByte(byte.MaxValue);
			}
			SerializeUnknownObject(stream, value);
		}
	}

	/// <summary>
	/// Maps a tag back to a type, case for case the same as GetTypeFromCode; 0 has no case and
	/// throws like any unknown tag.
	/// </summary>
	private static Type CodeToType(byte code)
	{
		switch (code)
		{
		case 98:
			return typeof(byte);
		case 111:
			return typeof(bool);
		case 107:
			return typeof(short);
		case 105:
			return typeof(int);
		case 108:
			return typeof(long);
		case 102:
			return typeof(float);
		case 100:
			return typeof(double);
		case 115:
			return typeof(string);
		case 116:
			return typeof(DateTime);
		case 120:
			return typeof(byte[]);
		case 104:
			return typeof(Hashtable);
		case 121:
			return typeof(Array);
		case 122:
			return typeof(object[]);
		case 68:
			return typeof(IDictionary);
		case byte.MaxValue:
			return typeof(object);
		default:
			throw new NotSupportedException("Unexpected type code in stream: " + code);
		}
	}

	/// <summary>
	/// Same mapping as GetTypeCode, except that enums and non-array lists have no branch here and
	/// fall through to 255.
	/// </summary>
	private static byte TypeToCode(Type type)
	{
		if (type == typeof(byte))
		{
			return 98;
		}
		if (type == typeof(bool))
		{
			return 111;
		}
		if (type == typeof(short))
		{
			return 107;
		}
		if (type == typeof(int))
		{
			return 105;
		}
		if (type == typeof(long))
		{
			return 108;
		}
		if (type == typeof(float))
		{
			return 102;
		}
		if (type == typeof(double))
		{
			return 100;
		}
		if (type == typeof(string))
		{
			return 115;
		}
		if (type == typeof(DateTime))
		{
			return 116;
		}
		if (type == typeof(byte[]))
		{
			return 120;
		}
		if (type == typeof(Hashtable))
		{
			return 104;
		}
		if (type == typeof(dz))
		{
			return 98;
		}
		if (type == typeof(du))
		{
			return 98;
		}
		if (type == typeof(eb))
		{
			return 98;
		}
		if (type == typeof(mm))
		{
			return 98;
		}
		if (type == typeof(ca))
		{
			return 98;
		}
		if (type.IsArray)
		{
			return 121;
		}
		if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<, >))
		{
			return 68;
		}
		return byte.MaxValue;
	}

	/// <summary>
	/// Same dispatch as Write. Containers call this method for their items, so the branch order
	/// here decides how nested values are encoded.
	/// </summary>
	public static void Serialize(MemoryStream stream, object value, bool writeTypeCode = true)
	{
		if (value == null)
		{
			if (writeTypeCode)
			{
				stream.WriteByte(0);
			}
		}
		else if (value is byte)
		{
			SerializeByte(stream, (byte)value, writeTypeCode);
		}
		else if (value is bool)
		{
			SerializeBool(stream, (bool)value, writeTypeCode);
		}
		else if (value is short)
		{
			SerializeShort(stream, (short)value, writeTypeCode);
		}
		else if (value is int)
		{
			SerializeInt(stream, (int)value, writeTypeCode);
		}
		else if (value is long)
		{
			SerializeLong(stream, (long)value, writeTypeCode);
		}
		else if (value is float)
		{
			SerializeFloat(stream, (float)value, writeTypeCode);
		}
		else if (value is double)
		{
			SerializeDouble(stream, (double)value, writeTypeCode);
		}
		else if (value is string)
		{
			SerializeString(stream, (string)value, writeTypeCode);
		}
		else if (value is DateTime)
		{
			SerializeDateTime(stream, (DateTime)value, writeTypeCode);
		}
		else if (value is byte[])
		{
			SerializeByteArray(stream, (byte[])value, writeTypeCode);
		}
		else if (value is Array)
		{
			SerializeArray(stream, (Array)value, writeTypeCode);
		}
		else if (value is Hashtable)
		{
			SerializeHashtable(stream, (Hashtable)value, writeTypeCode);
		}
		else if (value is IDictionary)
		{
			SerializeDictionary(stream, (IDictionary)value, writeTypeCode);
		}
		else if (value is dz)
		{
			SerializeByte(stream, (byte)(dz)value, writeTypeCode);
		}
		else if (value is du)
		{
			SerializeByte(stream, (byte)(du)value, writeTypeCode);
		}
		else if (value is eb)
		{
			SerializeByte(stream, (byte)(eb)value, writeTypeCode);
		}
		else if (value is mm)
		{
			SerializeByte(stream, (byte)(mm)value, writeTypeCode);
		}
		else if (value is ca)
		{
			SerializeByte(stream, (byte)(ca)value, writeTypeCode);
		}
		else if (value is Enum)
		{
			// For enums backed by byte, short, int or long the converted value lands in the
			// matching numeric branch on this recursive call.
			Serialize(stream, Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())), writeTypeCode);
		}
		else if (value is IList)
		{
			SerializeObjectArray(stream, new ArrayList((IList)value).ToArray(), writeTypeCode);
		}
		else
		{
			if (writeTypeCode)
			{
				stream.WriteByte(byte.MaxValue);
			}
			SerializeUnknownObject(stream, value);
		}
	}

	/// <summary>
	/// One tag byte and one value byte. The five cast-to-byte branches above reuse it.
	/// </summary>
	private static void SerializeByte(MemoryStream stream, byte value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(98);
		}
		stream.WriteByte(value);
	}

	private static void WriteByte(MemoryStream stream, byte value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(98);
		}
		stream.WriteByte(value);
	}

	/// <summary>
	/// Writes true as 1 and false as 0; the reader takes any nonzero byte as true.
	/// </summary>
	private static void SerializeBool(MemoryStream stream, bool value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(111);
		}
		stream.WriteByte((byte)((!value) ? 0 : 1));
	}

	private static void WriteBool(MemoryStream stream, bool value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(111);
		}
		stream.WriteByte((byte)((!value) ? 0 : 1));
	}

	/// <summary>
	/// BitConverter gives the bytes in the machine's byte order, so writer and reader need the same
	/// endianness; a short takes 2 payload bytes.
	/// </summary>
	private static void SerializeShort(MemoryStream stream, short value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(107);
		}
		byte[] bytes = BitConverter.GetBytes(value);
		stream.Write(bytes, 0, 2);
	}

	private static void WriteShort(MemoryStream stream, short value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(107);
		}
		byte[] bytes = BitConverter.GetBytes(value);
		stream.Write(bytes, 0, 2);
	}

	/// <summary>
	/// Also writes every length and count prefix in this class, always with writeTypeCode false, as
	/// four raw bytes.
	/// </summary>
	private static void SerializeInt(MemoryStream stream, int value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(105);
		}
		byte[] bytes = BitConverter.GetBytes(value);
		stream.Write(bytes, 0, 4);
	}

	private static void WriteInt(MemoryStream stream, int value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(105);
		}
		byte[] bytes = BitConverter.GetBytes(value);
		stream.Write(bytes, 0, 4);
	}

	/// <summary>
	/// Eight payload bytes; also carries DateTime ticks.
	/// </summary>
	private static void SerializeLong(MemoryStream stream, long value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(108);
		}
		byte[] bytes = BitConverter.GetBytes(value);
		stream.Write(bytes, 0, 8);
	}

	private static void WriteLong(MemoryStream stream, long value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(108);
		}
		byte[] bytes = BitConverter.GetBytes(value);
		stream.Write(bytes, 0, 8);
	}

	private static void SerializeFloat(MemoryStream stream, float value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(102);
		}
		byte[] bytes = BitConverter.GetBytes(value);
		stream.Write(bytes, 0, 4);
	}

	private static void WriteFloat(MemoryStream stream, float value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(102);
		}
		byte[] bytes = BitConverter.GetBytes(value);
		stream.Write(bytes, 0, 4);
	}

	private static void SerializeDouble(MemoryStream stream, double value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(100);
		}
		byte[] bytes = BitConverter.GetBytes(value);
		stream.Write(bytes, 0, 8);
	}

	private static void WriteDouble(MemoryStream stream, double value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(100);
		}
		byte[] bytes = BitConverter.GetBytes(value);
		stream.Write(bytes, 0, 8);
	}

	/// <summary>
	/// The prefix is the UTF-8 byte count, not the character count: "héllo" has 5 characters but 6
	/// bytes, so with a tag it takes 1 + 4 + 6 = 11 bytes. Serialize handles null before reaching
	/// here.
	/// </summary>
	private static void SerializeString(MemoryStream stream, string value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(115);
		}
		byte[] bytes = Encoding.UTF8.GetBytes(value);
		SerializeInt(stream, bytes.Length, false);
		stream.Write(bytes, 0, bytes.Length);
	}

	private static void WriteString(MemoryStream stream, string value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(115);
		}
		byte[] bytes = Encoding.UTF8.GetBytes(value);
		SerializeInt(stream, bytes.Length, false);
		stream.Write(bytes, 0, bytes.Length);
	}

	/// <summary>
	/// Local times are converted to UTC before taking Ticks, while Utc and Unspecified ticks go out
	/// unchanged; the reader marks every result Utc, so a Local value reads back as the same
	/// instant in UTC.
	/// </summary>
	private static void SerializeDateTime(MemoryStream stream, DateTime value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(116);
		}
		SerializeLong(stream, (value.Kind == DateTimeKind.Local) ? value.ToUniversalTime().Ticks : value.Ticks, false);
	}

	/// <summary>
	/// Unlike SerializeDateTime, writes Ticks unchanged for every Kind, Local included.
	/// </summary>
	private static void WriteDateTime(MemoryStream stream, DateTime value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(116);
		}
		SerializeLong(stream, value.Ticks, false);
	}

	/// <summary>
	/// An empty array takes only the four length bytes after the tag.
	/// </summary>
	private static void SerializeByteArray(MemoryStream stream, byte[] value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(120);
		}
		SerializeInt(stream, value.Length, false);
		stream.Write(value, 0, value.Length);
	}

	private static void WriteByteArray(MemoryStream stream, byte[] value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(120);
		}
		SerializeInt(stream, value.Length, false);
		stream.Write(value, 0, value.Length);
	}

	/// <summary>
	/// Layout is tag 121, element count, one element tag, then each element's payload with no tag
	/// of its own, so every element is decoded with the encoding of that one element type.
	/// </summary>
	private static void SerializeArray(MemoryStream stream, Array value, bool writeTypeCode)
	{
		Type elementType = value.GetType().GetElementType();
		// An object[] has no single element tag that fits mixed contents, so when tags are on it
		// switches to the object array form, where each element carries its own tag.
		if (writeTypeCode && elementType == typeof(object))
		{
			SerializeObjectArray(stream, (object[])value, true);
			return;
		}
		if (writeTypeCode)
		{
			stream.WriteByte(121);
		}
		// Length counts all elements, also for multi-dimensional arrays, and foreach walks them in
		// row-major order. Example: int[] {1, 2} gives 121, length 2, 105, then 4 bytes per
		// element, 14 bytes in all.
		SerializeInt(stream, value.Length, false);
		byte typeCode = GetTypeCode(elementType);
		stream.WriteByte(typeCode);
		foreach (object item in value)
		{
			Serialize(stream, item, false);
		}
	}

	/// <summary>
	/// Same layout as SerializeArray but without the object[] switch, so an object[] gets element
	/// tag 255 here.
	/// </summary>
	private static void WriteArray(MemoryStream stream, Array value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(121);
		}
		SerializeInt(stream, value.Length, false);
		Type elementType = value.GetType().GetElementType();
		byte typeCode = GetTypeCode(elementType);
		stream.WriteByte(typeCode);
		foreach (object item in value)
		{
			Serialize(stream, item, false);
		}
	}

	/// <summary>
	/// Count, then for each element a tag byte (0 for null) followed by its payload; a null element
	/// adds only its tag. Example: {7, null} gives 122, count 2, 105 and 4 bytes, then 0: 11 bytes.
	/// </summary>
	private static void SerializeObjectArray(MemoryStream stream, object[] value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(122);
		}
		SerializeInt(stream, value.Length, false);
		foreach (object obj in value)
		{
			// GetTypeCode maps enums to their underlying tag and lists to 122, the same forms
			// Serialize writes for their payloads.
			byte b2 = ((obj == null) ? ((byte)0) : GetTypeCode(obj.GetType()));
			stream.WriteByte(b2);
			if (obj != null)
			{
				Serialize(stream, obj, false);
			}
		}
	}

	private static void WriteObjectArray(MemoryStream stream, object[] value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(122);
		}
		SerializeInt(stream, value.Length, false);
		foreach (object obj in value)
		{
			byte code = ((obj == null) ? ((byte)0) : GetTypeCode(obj.GetType()));
			stream.WriteByte(code);
			if (obj != null)
			{
				Serialize(stream, obj, false);
			}
		}
	}

	/// <summary>
	/// Keys and values are written with full tags because a Hashtable's entries can be of any type.
	/// The order follows Hashtable enumeration, which is not guaranteed to match insertion order.
	/// </summary>
	private static void SerializeHashtable(MemoryStream stream, Hashtable value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(104);
		}
		SerializeInt(stream, value.Count, false);
		foreach (DictionaryEntry item in value)
		{
			Serialize(stream, item.Key);
			Serialize(stream, item.Value);
		}
	}

	private static void WriteHashtable(MemoryStream stream, Hashtable value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(104);
		}
		SerializeInt(stream, value.Count, false);
		foreach (DictionaryEntry item in value)
		{
			Serialize(stream, item.Key);
			Serialize(stream, item.Value);
		}
	}

	/// <summary>
	/// Key and value tags are written once, then the count, then untagged key and value payloads.
	/// Example: Dictionary&lt;string,int&gt; {"a":1} gives 68, 115, 105, count 1, then 4 + 1 bytes
	/// for "a" and 4 for 1: 16 bytes.
	/// </summary>
	private static void SerializeDictionary(MemoryStream stream, IDictionary value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(68);
		}
		// Assumes the runtime type has its key and value types as its first two generic arguments,
		// as Dictionary<K,V> does.
		Type type = value.GetType().GetGenericArguments()[0];
		Type type2 = value.GetType().GetGenericArguments()[1];
		stream.WriteByte(GetTypeCode(type));
		stream.WriteByte(GetTypeCode(type2));
		SerializeInt(stream, value.Count, false);
		foreach (DictionaryEntry item in value)
		{
			Serialize(stream, item.Key, false);
			Serialize(stream, item.Value, false);
		}
	}

	private static void WriteDictionary(MemoryStream stream, IDictionary value, bool writeTypeCode)
	{
		if (writeTypeCode)
		{
			stream.WriteByte(68);
		}
		Type type = value.GetType().GetGenericArguments()[0];
		Type type2 = value.GetType().GetGenericArguments()[1];
		stream.WriteByte(GetTypeCode(type));
		stream.WriteByte(GetTypeCode(type2));
		SerializeInt(stream, value.Count, false);
		foreach (DictionaryEntry item in value)
		{
			Serialize(stream, item.Key, false);
			Serialize(stream, item.Value, false);
		}
	}

	/// <summary>
	/// Writes the assembly-qualified type name as a string, then the JsonUtility JSON as a
	/// length-prefixed byte array; the reader reads them in the same order.
	/// </summary>
	private static void SerializeUnknownObject(MemoryStream stream, object value)
	{
		string assemblyQualifiedName = value.GetType().AssemblyQualifiedName;
		SerializeString(stream, assemblyQualifiedName, false);
		byte[] buffer = Encoding.UTF8.GetBytes(JsonUtility.ToJson(value));
		SerializeByteArray(stream, buffer, false);
	}

	private static void WriteUnknownObject(MemoryStream stream, object value)
	{
		string assemblyQualifiedName = value.GetType().AssemblyQualifiedName;
		SerializeString(stream, assemblyQualifiedName, false);
		byte[] buffer = Encoding.UTF8.GetBytes(JsonUtility.ToJson(value));
		SerializeByteArray(stream, buffer, false);
	}

	/// <summary>
	/// Gives element, key and value tags for containers. The five cast types are checked before
	/// IsEnum, so they map to 98 whatever their underlying type.
	/// </summary>
	private static byte GetTypeCode(Type type)
	{
		if (type == typeof(byte))
		{
			return 98;
		}
		if (type == typeof(bool))
		{
			return 111;
		}
		if (type == typeof(short))
		{
			return 107;
		}
		if (type == typeof(int))
		{
			return 105;
		}
		if (type == typeof(long))
		{
			return 108;
		}
		if (type == typeof(float))
		{
			return 102;
		}
		if (type == typeof(double))
		{
			return 100;
		}
		if (type == typeof(string))
		{
			return 115;
		}
		if (type == typeof(DateTime))
		{
			return 116;
		}
		if (type == typeof(byte[]))
		{
			return 120;
		}
		if (type == typeof(Hashtable))
		{
			return 104;
		}
		if (type == typeof(dz))
		{
			return 98;
		}
		if (type == typeof(du))
		{
			return 98;
		}
		if (type == typeof(eb))
		{
			return 98;
		}
		if (type == typeof(mm))
		{
			return 98;
		}
		if (type == typeof(ca))
		{
			return 98;
		}
		if (type.IsArray)
		{
			return 121;
		}
		if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<, >))
		{
			return 68;
		}
		if (type.IsEnum)
		{
			// Recurses on the underlying type; an int-backed enum yields 105.
			return GetTypeCode(Enum.GetUnderlyingType(type));
		}
		// Only non-array lists get here because IsArray is tested first; 122 matches the object
		// array form Serialize writes for them.
		if (typeof(IList).IsAssignableFrom(type))
		{
			return 122;
		}
		// Any other type, typeof(object) included, maps to 255.
		return byte.MaxValue;
	}

	/// <summary>
	/// Any nonzero byte counts as true.
	/// </summary>
	private static bool DeserializeBool(MemoryStream stream)
	{
		return stream.ReadByte() != 0;
	}

	private static bool ReadBool(MemoryStream stream)
	{
		return stream.ReadByte() != 0;
	}

	private static byte DeserializeByte(MemoryStream stream)
	{
		return (byte)stream.ReadByte();
	}

	private static byte ReadByte(MemoryStream stream)
	{
		return (byte)stream.ReadByte();
	}

	/// <summary>
	/// Uses the same machine byte order that SerializeShort wrote with.
	/// </summary>
	private static short DeserializeShort(MemoryStream stream)
	{
		byte[] array = new byte[2];
		stream.Read(array, 0, 2);
		return BitConverter.ToInt16(array, 0);
	}

	private static short ReadShort(MemoryStream stream)
	{
		byte[] array = new byte[2];
		stream.Read(array, 0, 2);
		return BitConverter.ToInt16(array, 0);
	}

	private static int DeserializeInt(MemoryStream stream)
	{
		byte[] array = new byte[4];
		stream.Read(array, 0, 4);
		return BitConverter.ToInt32(array, 0);
	}

	private static int ReadInt(MemoryStream stream)
	{
		byte[] array = new byte[4];
		stream.Read(array, 0, 4);
		return BitConverter.ToInt32(array, 0);
	}

	/// <summary>
	/// Every length and count read goes through here. A negative value, or one larger than the
	/// bytes left after the prefix, throws EndOfStreamException before callers allocate their
	/// buffers. Example: in a 10-byte stream at Position 4 after the prefix, a length of 100
	/// exceeds the 6 remaining bytes and throws.
	/// </summary>
	private static int DeserializeLength(MemoryStream stream)
	{
		int length = DeserializeInt(stream);
		if (length < 0 || length > stream.Length - stream.Position)
		{
			throw new EndOfStreamException("Length in stream exceeds remaining data: " + length);
		}
		return length;
	}

	private static long DeserializeLong(MemoryStream stream)
	{
		byte[] array = new byte[8];
		stream.Read(array, 0, 8);
		return BitConverter.ToInt64(array, 0);
	}

	private static long ReadLong(MemoryStream stream)
	{
		byte[] array = new byte[8];
		stream.Read(array, 0, 8);
		return BitConverter.ToInt64(array, 0);
	}

	private static float DeserializeFloat(MemoryStream stream)
	{
		byte[] array = new byte[4];
		stream.Read(array, 0, 4);
		return BitConverter.ToSingle(array, 0);
	}

	private static float ReadFloat(MemoryStream stream)
	{
		byte[] array = new byte[4];
		stream.Read(array, 0, 4);
		return BitConverter.ToSingle(array, 0);
	}

	private static double DeserializeDouble(MemoryStream stream)
	{
		byte[] array = new byte[8];
		stream.Read(array, 0, 8);
		return BitConverter.ToDouble(array, 0);
	}

	private static double ReadDouble(MemoryStream stream)
	{
		byte[] array = new byte[8];
		stream.Read(array, 0, 8);
		return BitConverter.ToDouble(array, 0);
	}

	/// <summary>
	/// Decodes length bytes as UTF-8, the inverse of SerializeString's byte-count prefix.
	/// </summary>
	private static string DeserializeString(MemoryStream stream)
	{
		int length = DeserializeLength(stream);
		byte[] array = new byte[length];
		stream.Read(array, 0, length);
		return Encoding.UTF8.GetString(array);
	}

	private static string ReadString(MemoryStream stream)
	{
		int length = DeserializeLength(stream);
		byte[] array = new byte[length];
		stream.Read(array, 0, length);
		return Encoding.UTF8.GetString(array);
	}

	/// <summary>
	/// Ticks are always taken as UTC, matching SerializeDateTime's conversion of Local values.
	/// </summary>
	private static DateTime DeserializeDateTime(MemoryStream stream)
	{
		long ticks = DeserializeLong(stream);
		return new DateTime(ticks, DateTimeKind.Utc);
	}

	private static DateTime ReadDateTime(MemoryStream stream)
	{
		long ticks = DeserializeLong(stream);
		return new DateTime(ticks, DateTimeKind.Utc);
	}

	private static byte[] DeserializeByteArray(MemoryStream stream)
	{
		int num = DeserializeLength(stream);
		byte[] array = new byte[num];
		stream.Read(array, 0, num);
		return array;
	}

	private static byte[] ReadByteArray(MemoryStream stream)
	{
		int num = DeserializeLength(stream);
		byte[] array = new byte[num];
		stream.Read(array, 0, num);
		return array;
	}

	/// <summary>
	/// Reads the count, then one element tag, and creates an array of the mapped type; elements
	/// carry no tags, so each is decoded with that shared tag. Tag 121 gives an Array[] of nested
	/// arrays and 255 gives an object[].
	/// </summary>
	private static Array DeserializeArray(MemoryStream stream)
	{
		int length = DeserializeLength(stream);
		byte b = (byte)stream.ReadByte();
		// GetTypeFromCode throws on tag 0 and on unknown tags, so an element tag of 0 is rejected
		// here although Deserialize accepts 0.
		Type typeFromCode = GetTypeFromCode(b);
		Array array = Array.CreateInstance(typeFromCode, length);
		for (int i = 0; i < length; i++)
		{
			object value = Deserialize(stream, b);
			// SetValue throws InvalidCastException if a decoded value does not fit the array's
			// element type.
			array.SetValue(value, i);
		}
		return array;
	}

	private static Array ReadArray(MemoryStream stream)
	{
		int length = DeserializeLength(stream);
		byte b = (byte)stream.ReadByte();
		Type typeFromCode = GetTypeFromCode(b);
		Array array = Array.CreateInstance(typeFromCode, length);
		for (int i = 0; i < length; i++)
		{
			object value = Deserialize(stream, b);
			array.SetValue(value, i);
		}
		return array;
	}

	/// <summary>
	/// Each element has its own tag before it; tag 0 yields null and reads nothing more, matching
	/// the single byte written for a null element.
	/// </summary>
	private static object[] DeserializeObjectArray(MemoryStream stream)
	{
		int num = DeserializeLength(stream);
		object[] array = new object[num];
		for (int i = 0; i < num; i++)
		{
			byte code = (byte)stream.ReadByte();
			array[i] = ((code != 0) ? Deserialize(stream, code) : null);
		}
		return array;
	}

	private static object[] ReadObjectArray(MemoryStream stream)
	{
		int num = DeserializeLength(stream);
		object[] array = new object[num];
		for (int i = 0; i < num; i++)
		{
			byte code = (byte)stream.ReadByte();
			array[i] = ((code != 0) ? Deserialize(stream, code) : null);
		}
		return array;
	}

	/// <summary>
	/// Keys and values are both read as tag then payload, mirroring SerializeHashtable;
	/// Hashtable.Add throws ArgumentException on a repeated key and ArgumentNullException on a null
	/// key.
	/// </summary>
	private static Hashtable DeserializeHashtable(MemoryStream stream)
	{
		int num = DeserializeLength(stream);
		Hashtable hashtable = new Hashtable(num);
		for (int i = 0; i < num; i++)
		{
			byte code = (byte)stream.ReadByte();
			object key = Deserialize(stream, code);
			byte code2 = (byte)stream.ReadByte();
			object value = Deserialize(stream, code2);
			hashtable.Add(key, value);
		}
		return hashtable;
	}

	private static Hashtable ReadHashtable(MemoryStream stream)
	{
		int num = DeserializeLength(stream);
		Hashtable hashtable = new Hashtable(num);
		for (int i = 0; i < num; i++)
		{
			byte code = (byte)stream.ReadByte();
			object key = Deserialize(stream, code);
			byte code2 = (byte)stream.ReadByte();
			object value = Deserialize(stream, code2);
			hashtable.Add(key, value);
		}
		return hashtable;
	}

	/// <summary>
	/// Reads the two tags before the count, in the order SerializeDictionary wrote them. It builds
	/// a Dictionary&lt;K,V&gt; by reflection from the mapped types and decodes the untagged entries
	/// with those two tags.
	/// </summary>
	private static IDictionary DeserializeDictionary(MemoryStream stream)
	{
		byte code = (byte)stream.ReadByte();
		byte code2 = (byte)stream.ReadByte();
		Type typeFromCode = GetTypeFromCode(code);
		Type typeFromCode2 = GetTypeFromCode(code2);
		// Tags 121, 68 and 255 give Array, IDictionary and object as type arguments; tag 0 throws
		// in GetTypeFromCode.
		Type type = typeof(Dictionary<, >).MakeGenericType(typeFromCode, typeFromCode2);
		IDictionary dictionary = (IDictionary)Activator.CreateInstance(type);
		int num = DeserializeLength(stream);
		for (int i = 0; i < num; i++)
		{
			object key = Deserialize(stream, code);
			object value = Deserialize(stream, code2);
			// Add throws on a repeated key, on a null key, or on a key or value that does not fit
			// the dictionary's types.
			dictionary.Add(key, value);
		}
		return dictionary;
	}

	private static IDictionary ReadDictionary(MemoryStream stream)
	{
		byte code = (byte)stream.ReadByte();
		byte code2 = (byte)stream.ReadByte();
		Type typeFromCode = GetTypeFromCode(code);
		Type typeFromCode2 = GetTypeFromCode(code2);
		Type type = typeof(Dictionary<, >).MakeGenericType(typeFromCode, typeFromCode2);
		IDictionary dictionary = (IDictionary)Activator.CreateInstance(type);
		int num = DeserializeLength(stream);
		for (int i = 0; i < num; i++)
		{
			object key = Deserialize(stream, code);
			object value = Deserialize(stream, code2);
			dictionary.Add(key, value);
		}
		return dictionary;
	}

	/// <summary>
	/// Type.GetType returns null rather than throwing when the stored assembly-qualified name does
	/// not resolve.
	/// </summary>
	private static object DeserializeUnknownObject(MemoryStream stream)
	{
		string name = DeserializeString(stream);
		Type type = Type.GetType(name);
		// The JSON bytes are read before the null check so that the stream moves past this value
		// either way and the next value starts in the right place.
		byte[] buffer = DeserializeByteArray(stream);
		if (type == null)
		{
			return null;
		}
		// JsonUtility.FromJson builds a new instance of the resolved type from the JSON text.
		return JsonUtility.FromJson(Encoding.UTF8.GetString(buffer), type);
	}

	private static object ReadUnknownObject(MemoryStream stream)
	{
		string name = DeserializeString(stream);
		Type type = Type.GetType(name);
		byte[] buffer = DeserializeByteArray(stream);
		if (type == null)
		{
			return null;
		}
		return JsonUtility.FromJson(Encoding.UTF8.GetString(buffer), type);
	}

	/// <summary>
	/// Gives the types used to create typed arrays and dictionaries; tag 0 and any unlisted tag
	/// throw NotSupportedException.
	/// </summary>
	private static Type GetTypeFromCode(byte code)
	{
		if (code == 98)
		{
			return typeof(byte);
		}
		if (code == 111)
		{
			return typeof(bool);
		}
		if (code == 107)
		{
			return typeof(short);
		}
		if (code == 105)
		{
			return typeof(int);
		}
		if (code == 108)
		{
			return typeof(long);
		}
		if (code == 102)
		{
			return typeof(float);
		}
		if (code == 100)
		{
			return typeof(double);
		}
		if (code == 115)
		{
			return typeof(string);
		}
		if (code == 116)
		{
			return typeof(DateTime);
		}
		if (code == 120)
		{
			return typeof(byte[]);
		}
		if (code == 104)
		{
			return typeof(Hashtable);
		}
		if (code == 121)
		{
			return typeof(Array);
		}
		if (code == 122)
		{
			return typeof(object[]);
		}
		if (code == 68)
		{
			return typeof(IDictionary);
		}
		if (code == byte.MaxValue)
		{
			return typeof(object);
		}
		throw new NotSupportedException("Unexpected type code in stream: " + code);
	}

	/// <summary>
	/// Entry point for decoding. The caller reads the tag byte first and passes it here, and each
	/// case reads only that value's payload. Example: after tag 105 it reads four bytes and returns
	/// a boxed int.
	/// </summary>
	public static object Deserialize(MemoryStream stream, byte code)
	{
		switch (code)
		{
		case 98:
			return DeserializeByte(stream);
		case 111:
			return DeserializeBool(stream);
		case 107:
			return DeserializeShort(stream);
		case 105:
			return DeserializeInt(stream);
		case 108:
			return DeserializeLong(stream);
		case 102:
			return DeserializeFloat(stream);
		case 100:
			return DeserializeDouble(stream);
		case 115:
			return DeserializeString(stream);
		case 116:
			return DeserializeDateTime(stream);
		case 120:
			return DeserializeByteArray(stream);
		case 121:
			return DeserializeArray(stream);
		case 104:
			return DeserializeHashtable(stream);
		case 122:
			return DeserializeObjectArray(stream);
		// Null consumes no payload bytes.
		case 0:
			return null;
		case 68:
			return DeserializeDictionary(stream);
		// Reads a type name and JSON; the result is null if the name does not resolve.
		case byte.MaxValue:
			return DeserializeUnknownObject(stream);
		default:
			throw new NotSupportedException("Unexpected type in stream: " + code);
		}
	}

	/// <summary>
	/// Same switch as Deserialize, calling the same Deserialize helpers, so both entry points
	/// decode identically.
	/// </summary>
	public static object Read(MemoryStream stream, byte code)
	{
		switch (code)
		{
		case 98:
			return DeserializeByte(stream);
		case 111:
			return DeserializeBool(stream);
		case 107:
			return DeserializeShort(stream);
		case 105:
			return DeserializeInt(stream);
		case 108:
			return DeserializeLong(stream);
		case 102:
			return DeserializeFloat(stream);
		case 100:
			return DeserializeDouble(stream);
		case 115:
			return DeserializeString(stream);
		case 116:
			return DeserializeDateTime(stream);
		case 120:
			return DeserializeByteArray(stream);
		case 121:
			return DeserializeArray(stream);
		case 104:
			return DeserializeHashtable(stream);
		case 122:
			return DeserializeObjectArray(stream);
		case 0:
			return null;
		case 68:
			return DeserializeDictionary(stream);
		case byte.MaxValue:
			return DeserializeUnknownObject(stream);
		default:
			throw new NotSupportedException("Unexpected type in stream: " + code);
		}
	}
}
