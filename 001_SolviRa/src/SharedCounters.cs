/*
 * Seven static string-to-int dictionaries shared program-wide; each is null until some code
 * assigns it, so create one before use.
 */
using System.Collections.Generic;

internal class SharedCounters
{
	internal static Dictionary<string, int> Counters1;

	internal static Dictionary<string, int> Counters2;

	internal static Dictionary<string, int> Counters3;

	internal static Dictionary<string, int> Counters4;

	internal static Dictionary<string, int> Counters5;

	internal static Dictionary<string, int> Counters6;

	internal static Dictionary<string, int> Counters7;
}
