/*
 * Lists the five lighting effect modes, from Static to Rainbow.
 */
namespace AuraWallpaper
{
	public enum ECmodeType
	{
		Static,
		Breathing,
		Strobing,
		Color_Cycle,
		Rainbow
	}
}
