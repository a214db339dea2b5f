/*
 * Holds one org chart node as the LMS lists it, plus a children list filled in after loading.
 */
using System.Collections.Generic;

namespace Fendetro.Reporter.Data.Models
{
    /// <summary>
    /// One node of the LMS org chart.
    /// </summary>
    public class Branch
    {
        public int id { get; set; }
        public string code { get; set; }
        public string title { get; set; }
        public int lev { get; set; }
        /// <summary>
        /// Held as text, not a number: TreeHelper matches it against id.ToString() and treats "0"
        /// as a root.
        /// </summary>
        public string parent_id { get; set; }
        public bool has_children { get; set; }
        /// <summary>
        /// Starts as an empty list, so a leaf needs no null check.
        /// </summary>
        public List<Branch> children { get; set; } = new List<Branch>();
    }
}
