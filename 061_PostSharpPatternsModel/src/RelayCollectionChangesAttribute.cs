/*
 * Declares a memberless marker attribute that can be applied only to properties.
 */
using System;

namespace PostSharp.Patterns.Model
{
    [AttributeUsage( AttributeTargets.Property )]
    public class RelayCollectionChangesAttribute : Attribute
    {
    }
}
