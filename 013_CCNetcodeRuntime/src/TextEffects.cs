/*
 * Draws a string four times in shadowStyle, offset one pixel left, right, up and down, then draws
 * it once in style on top to form an outline.
 */
using UnityEngine;

public class eq {

	public static void TextShadow(Rect rect, string text, GUIStyle style, GUIStyle shadowStyle)
	{
		rect.x -= 1;
		
		GUI.Box(rect,text,shadowStyle);
		
		rect.x += 2;
		
		GUI.Box(rect,text,shadowStyle);
		
		rect.y -= 1;
		rect.x -= 1;
		
		GUI.Box(rect,text,shadowStyle);
		
		rect.y += 2;
		
		GUI.Box(rect,text,shadowStyle);
		
		// Trace from the starting y0: after the -1 and +2 steps y is y0+1, so this sets it back to
		// y0, and x is already back to its start.
		rect.y = (rect.y + 1) - 2;
		
		GUI.Box(rect, text, style);
	}

	public static void DrawShadowedText(Rect rect, string text, GUIStyle style, GUIStyle shadowStyle)
	{
		TextShadow(rect, text, style, shadowStyle);
	}
}
