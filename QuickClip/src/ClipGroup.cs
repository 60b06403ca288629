/*
 * Models one group in a tree of clip groups, holding child groups and clip items and tracking
 * unsaved and deleted state for syncing with the server through Connector. Assigning ID pushes the
 * new value into every child's ParentID and every item's GroupID, so a server-assigned id keeps
 * the subtree linked. Save sends this group first, then its items and child groups, so children
 * and items already carry the new id when they are written. Delete only sets flags on the whole
 * subtree, and the server delete happens on the next Save. Groups sort by Name.
 */
using System;

namespace QuickClip
{
    public class ClipGroup : IComparable<ClipGroup>
    {
        /// <summary>
        /// Guid.Empty marks a group with no server id yet; Connector.SaveClipGroup skips the delete
        /// request for such a group.
        /// </summary>
        private Guid _ID = System.Guid.Empty;
        private Guid? _ParentID = null;
        private string _Name = "";
        private DateTime? _LastModified = null;
        private DateTime _CreateDate = DateTime.Now;
        private bool _IsDirty;
        private bool _IsDeleted;
        private ClipGroupList _ChildNodes = new ClipGroupList();
        private ClipItemList _Items = new ClipItemList();

        #region "Properties"

        public Guid ID
        {
            get { return _ID; }
            // Internal, so only this assembly (Connector after a save, or the parser) can change
            // it; setting it rewrites ParentID on each direct child and GroupID on each item.
            internal set 
            { 
                _ID = value;
                foreach (ClipGroup cChildNode in ChildNodes)
                {
                    cChildNode.ParentID = _ID;
                }
                foreach (ClipItem cItem in Items)
                {
                    cItem.GroupID = _ID;
                }
            }
        }

        public Guid? ParentID
        {
            get { return _ParentID; }
            internal set { _ParentID = value; }
        }

        public string Name
        {
            get { return _Name; }
            // Any assignment marks the group dirty, including the one in the named constructor, so
            // a new group is saved on the next Save.
            set 
            { 
                _Name = value;
                _IsDirty = true;
            }
        }

        public DateTime CreateDate
        {
            get { return _CreateDate; }
            internal set { _CreateDate = value; }
        }

        public DateTime? LastModified
        {
            get { return _LastModified; }
            internal set { _LastModified = value; }
        }

        public bool IsDirty
        {
            get { return _IsDirty; }
            internal set { _IsDirty = value; }
        }

        public bool IsDeleted
        {
            get { return _IsDeleted; }
            // Marking deleted also marks dirty, because Save only contacts the server for dirty
            // groups.
            internal set 
            { 
                _IsDeleted = value; 
                IsDirty = true; 
            }
        }

        public ClipGroupList ChildNodes
        {
            get { return _ChildNodes; }
        }

        public ClipItemList Items
        {
            get { return _Items; }
        }

        #endregion


        public ClipGroup() { }

        public ClipGroup(string Name) 
        {
            this.Name = Name;
        }

        /// <summary>
        /// Depth-first search that returns the first match, checking this node before its children;
        /// a null ID returns null at once.
        /// </summary>
        public ClipGroup FindByID(Guid? ID)
        {
            if (ID == null)
            {
                return null;
            }
            if (this.ID == ID)
            {
                return this;
            }
            else
            {
                foreach (ClipGroup cChild in ChildNodes)
                {
                    ClipGroup tmp = cChild.FindByID(ID);
                    if (tmp!= null)
                    {
                        return tmp;
                    }
                }
                return null;
            }
        }

        public ClipGroupTreeNode GetTreeNode()
        {
            return new ClipGroupTreeNode(this);
        }

        public System.Windows.Forms.ToolStripMenuItem GetToolstripMenuItem(EventHandler OnClick)
        {
            return new ClipGroupMenuItem(this, OnClick);
        }

        /// <summary>
        /// If SaveClipGroup fails, IsDirty stays true and LastModified is unchanged, so the group
        /// is retried on the next Save; items and children are still saved.
        /// </summary>
        public void Save(bool SaveChildNodes, bool SaveItems)
        {
            if (IsDirty && Connector.SaveClipGroup(this))
            {
                LastModified = DateTime.Now;
                IsDirty = false;
            }
            
            if (SaveItems)
            {
                Items.Save();
            }

            if (SaveChildNodes)
            {
                ChildNodes.Save(SaveChildNodes, SaveItems);
            }
        }

        /// <summary>
        /// Sets IsDeleted on this group and recursively on every descendant group, and on each item
        /// of every group reached.
        /// </summary>
        public void Delete()
        {
            IsDeleted = true;
            foreach (ClipGroup cChild in ChildNodes)
            {
                cChild.Delete();
            }

            foreach (ClipItem cItem in Items)
            {
                cItem.IsDeleted = true;
            }
        }

        /// <summary>
        /// Culture-sensitive string comparison of Name, so lists of groups sort alphabetically by
        /// display name.
        /// </summary>
        public int CompareTo(ClipGroup other)
        {
            return Name.CompareTo(other.Name);
        }
    }
}
