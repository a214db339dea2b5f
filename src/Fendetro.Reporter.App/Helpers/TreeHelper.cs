using System.Collections.Generic;
using System.Linq;
using Fendetro.Reporter.Data.Models;

namespace Fendetro.Reporter.App.Helpers
{
    public static class TreeHelper
    {
        /// <summary>
        /// Answers the branches whose parent_id is "0", each holding its children, and they theirs.
        /// </summary>
        public static List<Branch> BuildTree(List<Branch> branches)
        {
            var byParent = branches.ToLookup(x => x.parent_id);
            foreach (var branch in branches)
            {
                branch.children = byParent[branch.id.ToString()].ToList();
            }
            return byParent["0"].ToList();
        }
    }
}
