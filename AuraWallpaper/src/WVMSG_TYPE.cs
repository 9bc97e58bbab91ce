namespace AuraWallpaper
{
	/// <summary>
	/// Values are the byte sent on the wire, so reordering or inserting members changes every later
	/// code.
	/// </summary>
	public enum WVMSG_TYPE : byte
	{
		HEADER,
		SWBTN,
		ADDWALLPAPER,
		SINGLEMODEAPPLY,
		SETWALLPAPER,
		SETIDLETIME,
		SETEFFECT,
		SETSCREEN,
		SETSHOWNEW,
		SETCAROUSEL,
		SETMODE,
		DELETEWALLPAPER,
		ERRORHANDLE,
		UPDATESETTINGS,
		UPDATESCREEN,
		UPDATEWALLPAPERS,
		UPDATEIDLETIME,
		UPDATECAROUSEL,
		UPDATEMODE,
		COMMANDARGS,
		RESCAN,
		SAVEANDAPPLY,
		TAIL,
		// Taken only by the older page handler (Helpers/Operations.cs); after TAIL, so no code above moves.
		SAVEALLSETTING,
		SAVEIDLETIME,
		SAVEDISPLAY,
		SAVEPROFILE,
		GETDISPLAY,
		STORAGE,
		EXECUTE
	}
}
