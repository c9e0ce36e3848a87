/*
 * Defines the "Xamarin.iOS" platform target, passing its name, kind, a true flag and version 1.0
 * to the base.
 */
using System;

internal class XamarinIosTarget : FrameworkTargetBase
{
	public XamarinIosTarget() : base("Xamarin.iOS", FrameworkKind.Platform, true, new Version(1, 0), null)
	{
	}
}
