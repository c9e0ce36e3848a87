/*
 * Declares the MonoTouch platform, passing version 1.0 and FrameworkKind.None to the shared base.
 */
using System;


internal class MonoTouchTarget : FrameworkTargetBase
{
    public MonoTouchTarget()
        : base( "MonoTouch",
                FrameworkKind.None,
                true,
                new Version( 1, 0 ),
                null )
    {
    }
}
