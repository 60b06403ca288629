/*
 * Saves each clip item in turn and reports whether any item is still dirty. Items whose save
 * failed stay dirty, so HasDirtyEntries can still be true after Save.
 */
using System.Collections.Generic;

namespace QuickClip
{
    public class ClipItemList : List<ClipItem>
    {
        public void Save()
        {
            foreach (ClipItem item in this)
            {
                item.Save();
            }
        }

        public bool HasDirtyEntries
        {
            get
            {
                foreach (ClipItem item in this)
                {
                    if (item.IsDirty)
                        return true;
                }
                return false;
            }
        }
    }
}
