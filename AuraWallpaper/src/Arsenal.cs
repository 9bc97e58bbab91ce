/*
 * Enums for registry change filters, wallpaper setup behaviors and attribute combination flags;
 * only the registry filter is marked [Flags].
 */
using System;
using Microsoft.Win32;
using System.Drawing.Imaging;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;
using System.Security.AccessControl;

namespace AuraWallpaper
{
	[Flags]
	public enum RegChangeNotifyFilter
	{
		Key = 1,
		Attribute = 2,
		Value = 4,
		Security = 8
	}

	public enum SetupWallpaperBehavior
	{
		Normal,
		SaveIni,
		OnlyApply,
		IngroupFromAC
	}

	public enum SIATTRIBFLAGS
	{
		SIATTRIBFLAGS_AND = 0x00000001,
		SIATTRIBFLAGS_OR = 0x00000002,
		SIATTRIBFLAGS_APPCOMPAT = 0x00000003,
		/// <summary>
		/// MASK equals APPCOMPAT (3), covering the AND and OR bits.
		/// </summary>
		SIATTRIBFLAGS_MASK = 0x00000003,
		SIATTRIBFLAGS_ALLITEMS = 0x00004000
	}
}
