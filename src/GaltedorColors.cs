/*
 * Shared static colour values, each channel given as a 0–255 value divided by 255 into Unity's 0–1
 * colour range.
 */
using UnityEngine;

public class GaltedorColors : MonoBehaviour
{
	public static Color GALTEDOR_BLUE = new Color(0, 38f / 255.0f, 66f / 255.0f);
	public static Color GALTEDOR_YELLOW = new Color(252f / 255.0f, 215f / 255.0f, 87f / 255.0f);
	public static Color GALTEDOR_GREEN = new Color(83f / 255.0f, 165f / 255.0f, 72f / 255.0f);
	public static Color GALTEDOR_RED = new Color(1, 27f / 255.0f, 28f / 255.0f);
	public static Color GALTEDOR_GREY = new Color(121f / 255.0f, 128f / 255.0f, 134f / 255.0f);

	public static Color GALTEDOR_WHITE = new Color(244f / 255.0f, 245f / 255.0f, 245f / 255.0f);
}
