/*
 * Holds two fixed GUIDs as static read-only fields for use within this assembly.
 */
using System;

internal static class WellKnownIdentifiers
{
    public static readonly Guid PrimaryIdentifier = new Guid( "E5CB7A31-7512-11d2-89CE-0080C792E5D8" );
    public static readonly Guid SecondaryIdentifier = new Guid( "FCE5EFA0-8BBA-4f8e-A036-8F2022B08466" );
}
