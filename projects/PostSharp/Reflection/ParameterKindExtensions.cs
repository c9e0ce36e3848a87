/*
 * Each method is a stateless switch that lists the kinds answering yes. Any other kind, including
 * a value outside the enum, falls to default and gives false.
 */
namespace PostSharp.Reflection
{
    /// <summary>
    /// The questions of <see cref="ParameterDirectionExtensions"/>, asked of a <see cref="ParameterKind"/>.
    /// </summary>
    public static class ParameterKindExtensions
    {
        public static bool IsInputParameter( this ParameterKind kind )
        {
            switch ( kind )
            {
                case ParameterKind.Value:
                case ParameterKind.ByRefIn:
                // ByRefInOut answers true both here and in IsOutputParameter, so one kind can be
                // input and output at once.
                case ParameterKind.ByRefInOut:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsOutputParameter( this ParameterKind kind )
        {
            switch ( kind )
            {
                // Value is absent, so a plain by-value parameter is input only. ByRefOut is output
                // only.
                case ParameterKind.ByRefOut:
                case ParameterKind.ByRefInOut:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsReturn( this ParameterKind kind )
        {
            switch ( kind )
            {
                case ParameterKind.ReturnValue:
                case ParameterKind.ReturnRef:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Value and both return kinds give false here, even ReturnRef. So Value is input without
        /// being by-ref.
        /// </summary>
        public static bool IsByRefParameter( this ParameterKind kind )
        {
            switch ( kind )
            {
                case ParameterKind.ByRefIn:
                case ParameterKind.ByRefOut:
                case ParameterKind.ByRefInOut:
                    return true;
                default:
                    return false;
            }
        }
    }
}
