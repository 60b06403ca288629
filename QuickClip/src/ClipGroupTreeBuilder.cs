/*
 * Turns flat lists of groups and items into a tree under a new root group named after the product.
 * Groups without a ParentID are attached first. The rest are attached to parents found by ID, pass
 * after pass, until none remain or a pass attaches nothing. Each item then goes to the group whose
 * ID matches its GroupID. The Nodes list passed in is consumed, because every attached group is
 * removed from it.
 */
using System;
using System.Collections.Generic;

namespace QuickClip
{
    public class ClipGroupTreeBuilder
    {
        public ClipGroup Root
        {
            get { return _Root; }
        }
        private ClipGroup _Root = new ClipGroup();

        /// <summary>
        /// Build a ClipGroup tree using a given ClipGroupList and ClipItemList
        /// </summary>
        /// <param name="Nodes">List of ClipGroups.</param>
        /// <param name="Items">List of all ClipItems.</param>
        public ClipGroupTreeBuilder(ClipGroupList Nodes, ClipItemList Items)
        {
            Root.Name = System.Windows.Forms.Application.ProductName;
            // Walks backwards so that RemoveAt does not shift entries that are still to be
            // visited.
            for (int z = Nodes.Count - 1; z >= 0; z--)
            {
                if (!Nodes[z].ParentID.HasValue)
                {
                    Root.ChildNodes.Add(Nodes[z]);
                    Nodes.RemoveAt(z);
                }
            }
            bool found = false;
            // Several passes are needed because a group can be listed before its parent is placed.
            // For example, a grandchild found before its parent is only attached on a later pass.
            // Groups whose parent never turns up stay in Nodes and are left out of the tree.
            do
            {
                found = false;
                foreach (ClipGroup DirNode in Root.ChildNodes)
                {
                    for (int i = Nodes.Count - 1; i >= 0; i--)
                    {
                        ClipGroup cg = DirNode.FindByID(Nodes[i].ParentID);

                        if (cg != null)
                        {
                            cg.ChildNodes.Add(Nodes[i]);
                            Nodes.RemoveAt(i);
                            found = true;
                            if (Nodes.Count == 0)
                                break;
                        }
                    }
                }
            } while (Nodes.Count > 0 && found);

            // An item goes only to the first matching group, and an item with no matching group is
            // dropped.
            foreach (ClipItem i in Items)
            {
                foreach (ClipGroup DirNode in Root.ChildNodes)
                {
                    ClipGroup cg = DirNode.FindByID(i.GroupID);
                    if (cg != null)
                    {
                        cg.Items.Add(i);
                        break;
                    }
                }
            }
            Root.ChildNodes.Sort();
        }
    }

}
