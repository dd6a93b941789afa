/*
 * Attribute with one settable Option string, applicable once per class, method, property, field or
 * event.
 */
using System;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
public class IfAttribute : Attribute
{
	public string Option { get; set; }
}
