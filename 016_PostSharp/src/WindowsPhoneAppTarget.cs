/*
 * Defines the "WindowsPhoneApp" platform target, passing its name, kind and version 8.1 to the
 * base.
 */
using System;

internal class WindowsPhoneAppTarget : FrameworkTargetBase
{
	public WindowsPhoneAppTarget() : base("WindowsPhoneApp", FrameworkKind.Platform, false, new Version(8, 1), null)
	{
	}
}
