global using AuraWallpaper.Behaviors;
global using AuraWallpaper.Core;
global using AuraWallpaperService;
global using CommonInterface;
global using IniManager = AWSUninstall.IniManager;
