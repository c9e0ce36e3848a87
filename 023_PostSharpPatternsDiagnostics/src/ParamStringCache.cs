/*
 * Builds strings of the form Param{n}Type, Param{n}Name and Param{n}Value, keeping one growing
 * list per suffix so that each string is created once per instance and then reused.
 */
using System.Collections.Generic;
namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Special cache just for 'ParamXType', 'ParamXName', 'ParamXValue', where X is the parameter number.
    /// </summary>
    internal sealed class ParamStringCache
    {
        /// <summary>
        /// Each list holds entries for indexes 0 through Count-1 of one suffix, and the three lists
        /// grow independently.
        /// </summary>
        private readonly List<string> types = new List<string>();
        private readonly List<string> names = new List<string>();
        private readonly List<string> values = new List<string>();


        #region Constructor

        public ParamStringCache()
        {
        }

        #endregion

        #region Public Methods

        private static string GetParamString(int number, string kind, List<string> cacheList)
        {
            // Fills every missing index up to number, so a request for 3 on an empty list adds
            // entries 0 to 3. A negative number skips the loop and the indexer throws.
            while (cacheList.Count <= number)
            {
                // Count is the index the new entry will occupy, so entry 2 of the value list reads
                // Param2Value.
                cacheList.Add(@"Param" + cacheList.Count + kind);
            }
            return cacheList[number];
        }

        public string GetParamTypeString(int number)
        {
            return GetParamString(number, @"Type", types);
        }

        public string GetParamNameString(int number)
        {
            return GetParamString(number, @"Name", names);
        }

        public string GetParamValueString(int number)
        {
            return GetParamString(number, @"Value", values);
        }
        #endregion
    }
}
