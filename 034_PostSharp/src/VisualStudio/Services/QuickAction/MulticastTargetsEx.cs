/*
 * Adds a namespace flag to MulticastTargets and a helper that calls an action once for each set
 * bit.
 */
using PostSharp.Extensibility;
using PostSharp.Serialization;
using System;


namespace PostSharp.VisualStudio.Services.QuickAction;

public static  class MulticastTargetsEx
{
    public const MulticastTargets Namespace = (MulticastTargets) (0x1 << 14);
    
    public static void EnumerateTargets( this MulticastTargets targets, Action<MulticastTargets> action)
    {
        for ( var b = 0; b < sizeof(MulticastTargets) * 8; b++ )
        {
            var flag = (MulticastTargets) (1 << b);

            // Bits are visited from lowest to highest. A value with bits 2 and 14 set calls the
            // action for bit 2, then bit 14.
            if ( (targets & flag) != 0 )
            {
                action(flag);
            }
        }
    }
}
