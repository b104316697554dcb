/*
 * Plain data for a report: each row counts outcomes for a category and subcategory and lists
 * items, and each item may point at ids or a named view.
 */
using System.Collections.Generic;

namespace Cam.Downgrade.Ui
{
    public class ReportItem
    {
        public string Kind;
        public string Label;
        public string Reason;
        public long[] Ids = new long[0];
        public string ViewName;
        public bool CanShow { get { return Ids.Length > 0 || !string.IsNullOrEmpty(ViewName); } }
    }

    public class ReportRow
    {
        public string Cat;
        public string Sub;
        public long Made, Changed, Shape, NotCarried;
        public long Unlisted;
        public List<ReportItem> Items = new List<ReportItem>();
        /// <summary>
        /// Made and Unlisted do not count as problems; only a positive sum of the other three does.
        /// </summary>
        public bool HasProblems { get { return Changed + Shape + NotCarried > 0; } }
    }
}
