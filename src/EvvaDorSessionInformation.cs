/*
 * Holds three static lists of string-keyed dictionaries that last for the whole process and that
 * any code in the assembly can read or change.
 */
using System;
using System.Collections.Generic;

namespace DalneTro
{
    class EvvaDorSessionInformation
    {
        // Global variables
        public static List<Dictionary<String, Object>> InAppList = new List<Dictionary<string, object>>();
        public static List<Dictionary<String, Object>> InAppEvvaDorList = new List<Dictionary<string, object>>();
        public static List<Dictionary<String, Object>> HttpQueue = new List<Dictionary<string, object>>();
    }
}
