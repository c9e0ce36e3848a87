using System.Diagnostics;
using PostSharp.Reflection;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Base class of the arguments of advices on a field or property: the location, its name and its full name, which
    /// woven code sets through this class (the weaver's <c>LocationInterceptionAdviceArgsBuilder</c>).
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public abstract class LocationLevelAdviceArgs : AdviceArgs
    {
        [DebuggerHidden]
        internal LocationLevelAdviceArgs( object instance )
            : base( instance )
        {
        }

        public LocationInfo Location { [DebuggerHidden] get; [DebuggerHidden] set; }

        public string LocationName { [DebuggerHidden] get; [DebuggerHidden] set; }

        public string LocationFullName { [DebuggerHidden] get; [DebuggerHidden] set; }
    }
}
