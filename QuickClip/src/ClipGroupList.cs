/*
 * Holds one level of clip groups and runs sort, save and dirty checks over each group, reaching
 * into each group's ChildNodes and Items.
 */
using System;
using System.Collections.Generic;

namespace QuickClip
{
    public class ClipGroupList : List<ClipGroup>
    {
        /// <summary>
        /// Hides List.Sort: it sorts this level, then each group's child groups and items.
        /// </summary>
        public new void Sort()
        {
            base.Sort();
            foreach (ClipGroup node in this)
            {
                node.ChildNodes.Sort();
                node.Items.Sort();
            }
        }

        public void Save(bool SaveChildNodes, bool SaveItems)
        {
            foreach (ClipGroup group in this)
            {
                group.Save(SaveChildNodes, SaveItems);
            }
        }

        public bool HasDirtyEntries
        {
            get
            {
                foreach (ClipGroup node in this)
                {
                    // The first group that is dirty, or that has a dirty item or child group, ends
                    // the scan with true.
                    if (node.IsDirty || node.Items.HasDirtyEntries || node.ChildNodes.HasDirtyEntries)
                        return true;
                }
                return false;
            }
        }
    }
}
