namespace DalneTro
{
    using System.Collections.Generic;
    using System.Linq;

    // Merge the two objects
    internal static class Merge
    {
        public static Dictionary<string, object> Dictionary(Dictionary<string, object> dictA,
        Dictionary<string, object> mergedDictB)
        {
            Dictionary<string, object> mergerDictionary = new Dictionary<string, object>();
            // dictA is passed as "second", so its values win over mergedDictB on duplicate keys.
            mergerDictionary = Compare(dictA, mergedDictB);
            return mergerDictionary;
        }

        // Compare the two dictionaries with value and return merged dictionary
        public static Dictionary<T1, T2> Compare<T1, T2>
             (this Dictionary<T1, T2> second, Dictionary<T1, T2> first)
        {
            Dictionary<T1, T2> third = new Dictionary<T1, T2>();
            var firstvalue = first.ToList();
            foreach (var item in firstvalue)
                third[item.Key] = item.Value;
            var secondval = second.ToList();
            foreach (var item in secondval)
                third[item.Key] = item.Value;

            return third;
        }
    }
}
