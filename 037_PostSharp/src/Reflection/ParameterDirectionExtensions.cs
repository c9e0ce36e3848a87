/*
 * Sorts ParameterDirection values into overlapping groups (input, output, return, by-reference and
 * ordinary parameter) using switch statements. Each predicate returns true only for the members it
 * lists, and false for anything else, including undefined byte values cast to the enum.
 */
namespace PostSharp.Reflection
{
    public static class ParameterDirectionExtensions
    {
        /// <summary>
        /// InValue counts as input along with ByRefIn and ByRefInOut, but ByRefOut does not.
        /// </summary>
        public static bool IsInputParameter(this ParameterDirection direction)
        {
            switch (direction)
            {
                case ParameterDirection.InValue:
                case ParameterDirection.ByRefIn:
                case ParameterDirection.ByRefInOut:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// ReturnValue and ReturnRef are excluded even though they carry results, so callers test
        /// IsReturn separately.
        /// </summary>
        public static bool IsOutputParameter(this ParameterDirection direction)
        {
            switch (direction)
            {
                case ParameterDirection.ByRefOut:
                case ParameterDirection.ByRefInOut:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsReturn(this ParameterDirection direction)
        {
            switch (direction)
            {
                case ParameterDirection.ReturnValue:
                case ParameterDirection.ReturnRef:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Matches IsParameter except that InValue is excluded.
        /// </summary>
        public static bool IsByRefParameter(this ParameterDirection direction)
        {
            switch (direction)
            {
                case ParameterDirection.ByRefIn:
                case ParameterDirection.ByRefOut:
                case ParameterDirection.ByRefInOut:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True for every member except the two return kinds; ByRefOut, for example, is true here
        /// but false from IsInputParameter.
        /// </summary>
        public static bool IsParameter(this ParameterDirection direction)
        {
            switch (direction)
            {
                case ParameterDirection.InValue:
                case ParameterDirection.ByRefIn:   
                case ParameterDirection.ByRefOut:
                case ParameterDirection.ByRefInOut:
                    return true;
                default:
                    return false;
            }
        }
    }
}
