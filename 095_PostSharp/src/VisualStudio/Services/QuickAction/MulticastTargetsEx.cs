/*
 * Reports each single-bit flag set in a MulticastTargets value by calling a callback once per bit;
 * Namespace is an extra one-bit value (bit 14) of that type.
 */
using System;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Recording;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Interop;
using PostSharp.VisualStudio.ProjectControlPanel;
using PostSharp.VisualStudio.Services.TargetFramework;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    public static class MulticastTargetsEx
    {
        public const MulticastTargets Namespace = (MulticastTargets) (1 << 14);

        public static void EnumerateTargets(this MulticastTargets targets, Action<MulticastTargets> action)
        {
            // Tests all 32 bit positions, lowest first, so the callback sees bits in ascending
            // order and is never called when targets is zero.
            for (int i = 0; i < 32; i++)
            {
                var target = (MulticastTargets) (1 << i);
                if ((targets & target) != 0)
                {
                    action(target);
                }
            }
        }
    }
}
