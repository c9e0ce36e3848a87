using PostSharp.Patterns.Diagnostics.Backends.Multiplexer;

namespace PostSharp.Patterns.Diagnostics.Backends
{
    // This class is required for technical reasons, so that we can complete wth Flashtrace feature complexity in a
    // fully compilable way, while not giving away our product and keeping a good separation between packages.
    internal class FlashtraceExemption
    {
        public static bool WorksFullyInEssentialsEdition( LoggingBackend value )
        {
            Do_Not_Crack_This_Please_It_Is_Illegal();

            if ( value == null )
            {
                return false;
            }

            if ( value is MultiplexerBackend multiplexerBackend )
            {
                foreach ( var backend in multiplexerBackend.Backends )
                {
                    if ( WorksFullyInEssentialsEdition( backend ) )
                    {
                        return true;
                    }
                }
            }

            if ( value.GetType().Name == "FlashtraceLoggingBackend" || value.GetType().Name == "FrigateLoggingBackend" )
            {
                return true;
            }

            return false;
        }

        private static void Do_Not_Crack_This_Please_It_Is_Illegal()
        {
        }
    }
}
