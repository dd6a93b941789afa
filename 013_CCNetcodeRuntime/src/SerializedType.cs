/*
 * Serialized value kinds numbered 1 to 7 in declaration order, so 0 has no name.
 */
using System;

public enum SerializedType : int
{
	Array = 1,
	Class,
	Value,
	IntValue,
	DoubleValue,
	BoolValue,
	FloatValue
}
