/*
 * Memberless marker attribute for fields, methods, classes, properties and events.
 */
using System;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Event)]
[l]
public class n : Attribute
{

}
