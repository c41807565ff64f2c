/*
 * Merges two dictionaries into a new one without changing either input; on a shared key, the value
 * from the dictionary copied last wins.
 */
namespace DalneTro
{
    using System.Collections.Generic;

    // Merge the two objects
    internal static class Merge
    {
        public static Dictionary<string, object> Dictionary(Dictionary<string, object> dictA,
        Dictionary<string, object> mergedDictB)
        {
            // dictA is copied last, so it wins: {x:1} merged with {x:2,y:3} gives {x:1,y:3}.
            return Compare(dictA, mergedDictB);
        }

        // Compare the two dictionaries with value and return merged dictionary
        public static Dictionary<T1, T2> Compare<T1, T2>
             (this Dictionary<T1, T2> second, Dictionary<T1, T2> first)
        {
            Dictionary<T1, T2> third = new Dictionary<T1, T2>();
            foreach (var item in first)
                third[item.Key] = item.Value;
            foreach (var item in second)
                third[item.Key] = item.Value;

            return third;
        }
    }
}
