/*
 * Supplies the texts for architecture-constraint messages: one shared instance pairs the source
 * name with a nested dispenser that turns message numbers into format strings, returning null for
 * unknown numbers.
 */
using PostSharp.Extensibility;

internal class ArchitectureMessageSource : MessageSource
{
    private ArchitectureMessageSource()
        : base( "PostSharp.Architecture", new ArchitectureMessageDispenser() )
    {
    }

    public static readonly ArchitectureMessageSource Instance = new ArchitectureMessageSource();

    private class ArchitectureMessageDispenser : MessageDispenser
    {
        public ArchitectureMessageDispenser()
            : base( "AR" )
        {
        }

        protected override string GetMessage( int number )
        {
            switch ( number )
            {
                case 1:
                    // Message 1 takes six arguments, filling {0} to {5} in this order.
                    return "The code reference '{0}' between {1} '{2}' and {3} '{4}' is invalid because of constraint '{5}'.";

                default:
                    return null;
            }
        }
    }
}
