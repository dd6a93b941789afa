using System;

/// <summary>
/// Reads the JSON the game's API answers: an object becomes Dictionary&lt;string, object&gt;, an
/// array List&lt;object&gt;, a number double, true/false bool, null null, a string string.
/// Text that is not JSON gives null. The reading is the runtime's own JSON reader's.
/// </summary>
public static class Json
{
    public static object Parse(string text)
    {
        string error;
        return text == null ? null : CCNetcodeRuntime.RelayJson.Parse(text, out error);
    }
}
