using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace RepositoryReports
{
    /// <summary>
    /// A comparer used for comparing two DataRows according to the merge criteria, using the DataRow's information
    /// from the hit reports.
    /// </summary>
    public class MergeHitComparer : IComparer<KeyValuePair<long, DataRow>>
    {
        /// <summary>
        /// A higher -> better comparison for determining the source vertex of an edge between two merged hits.
        /// IE, if Compare(hit1,hit2) > 0, hit1 will be the source of the edge otherwise hit2 will be the edge source.
        /// </summary>
        /// <param name="sourceIndex"></param>
        /// <param name="targetIndex"></param>
        /// <param name="sourceTotal"></param>
        /// <param name="targetTotal"></param>
        /// <param name="dv"></param>
        /// <returns></returns>
        public int DetermineRepHit(int sourceIndex, int targetIndex, int sourceTotal, int targetTotal, DataView dv)
        {
            // Positive means the source is better; ties on total fall to the ppm value without an
            // absolute value.
            int comparison = sourceTotal.CompareTo(targetTotal);
            if (comparison != 0)
            {
                return comparison;
            }
            comparison = Convert.ToInt32(dv[sourceIndex]["Mass Diff ppm"]).CompareTo(Convert.ToInt32(dv[targetIndex]["Mass Diff ppm"]));
            return comparison;
        }

        public int Compare(KeyValuePair<long, DataRow> x, KeyValuePair<long, DataRow> y)
        {
            int msnF1 = x.Value["Number of Matching Fragments"] == System.DBNull.Value ? 0 : Convert.ToInt32(x.Value["Number of Matching Fragments"]);
            int msnF2 = y.Value["Number of Matching Fragments"] == System.DBNull.Value ? 0 : Convert.ToInt32(y.Value["Number of Matching Fragments"]);
            // More matching fragments counts as better.
            int comparison = msnF1.CompareTo(msnF2);
            if (comparison != 0)
            {
                return comparison;
            }
            // Arguments are swapped so a smaller absolute ppm error counts as better; for example
            // |−2| beats |5|.
            return Math.Abs(Convert.ToInt32(y.Value["Mass Diff ppm"])).CompareTo(Math.Abs(Convert.ToInt32(x.Value["Mass Diff ppm"])));
        }
    }
}
