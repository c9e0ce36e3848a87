using PostSharp.Extensibility;

namespace PostSharp.Patterns.Diagnostics.Weaver
{
    /// <summary>
    /// Source of the build-time messages of the logging plug-in, keys "DIA" followed by a number (written from the calls
    /// of the profile tasks and the method logging transformation).
    /// </summary>
    internal sealed class DiagnosticsMessageSource : MessageSource
    {
        public static readonly DiagnosticsMessageSource Instance = new DiagnosticsMessageSource();

        private DiagnosticsMessageSource() : base( "PostSharp.Patterns.Diagnostics.Weaver", new Dispenser() )
        {
        }

        private sealed class Dispenser : MessageDispenser
        {
            public Dispenser() : base( "DIA" )
            {
            }

            protected override string GetMessage( int number )
            {
                switch ( number )
                {
                    case 3:
                        return "The execution-time threshold of the logging profile is ignored for {0}: its default level {1} is above the level of its exception records.";

                    case 4:
                        return "There is no logging profile named \"{0}\".";

                    case 5:
                        return "The logging developer mode is enabled in {0}: the logging of the built program stops at {1}.";

                    default:
                        return null;
                }
            }
        }
    }
}
