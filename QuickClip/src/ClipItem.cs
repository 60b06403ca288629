/*
 * Represents one clip with a title and content, and tracks unsaved changes and a deleted mark.
 * Setting Title or Content, or changing IsDeleted, marks the item dirty. Save writes only dirty
 * items through Connector.SaveClipItem. It clears the flag and stamps LastModified only when that
 * call returns true. Items order by Title when sorted.
 */
using System;
using System.Windows.Forms;


namespace QuickClip
{
    /// <summary>
    /// A single ClipItem.
    /// </summary>
    public class ClipItem:IComparable<ClipItem>
    {
        #region members

        private Guid _ID = Guid.Empty;
        public Guid ID
        {
            get { return _ID; }
            internal set { _ID = value; }
        }

        private Guid _GroupID = Guid.Empty;
        public Guid GroupID
        {
            get { return _GroupID; }
            internal set { _GroupID = value; }
        }

        private string _Title = "";
        /// <summary>
        /// The title of the ClipItem. Doesn't have to be unique inside a group.
        /// </summary>
        public string Title
        {
            get { return _Title; }
            set
            {
                _Title = value;
                _IsDirty = true;
            }
        }

        private string _Content = "";

        /// <summary>
        /// The content of the ClipItem. This what the user is using this component for.
        /// </summary>
        public string Content
        {
            get { return _Content; }
            set 
            {   _Content = value;
                _IsDirty = true;
            }
        }

        /// <summary>
        /// Set when the object is constructed; the internal setter lets a loader overwrite it.
        /// </summary>
        private DateTime _CreateDate = DateTime.Now;
        public DateTime CreateDate
        {
            get { return _CreateDate; }
            internal set { _CreateDate = value; }
        }

        private DateTime? _LastModified = null;
        public DateTime? LastModified
        {
            get { return _LastModified; }
            internal set { _LastModified = value; }
        }
        private bool _IsDirty = false;
        public bool IsDirty
        {
            get { return _IsDirty; }
            internal set { _IsDirty = value; }
        }
        private bool _IsDeleted = false;
        public bool IsDeleted
        {
            get { return _IsDeleted; }
            internal set 
            {
                _IsDeleted = value;
                IsDirty = true;
            }
        }
        #endregion
        /// <summary>
        /// Unlike the other constructors, this one leaves the item clean, so Save does nothing
        /// until a property is set.
        /// </summary>
        public ClipItem()
        {
        }

        /// <summary>
        /// Assigning through the Title property marks the new item dirty, so the first Save writes
        /// it.
        /// </summary>
        public ClipItem(string Title)
        {
            this.Title = Title;
        }

        public ClipItem(string Title, string Content)
        {
            this.Title = Title;
            this.Content = Content;
        }


        public ClipItemTreeNode GetTreeNode()
        {
            return new ClipItemTreeNode(this);
        }

        public ToolStripMenuItem GetToolstripMenuItem(EventHandler OnClick)
        {
            return new ClipItemMenuItem(this,OnClick);
        }

        public void Save()
        {
            if (IsDirty)
            {
                // A failed save leaves the item dirty, so the next Save tries again.
                if (Connector.SaveClipItem(this))
                {
                    LastModified = DateTime.Now;
                    IsDirty = false;
                }
            }
        }

        /// <summary>
        /// Only marks the item deleted, which also makes it dirty; nothing is removed here.
        /// </summary>
        public void Delete()
        {
            IsDeleted = true;
        }


        #region IComparable<ClipItem> Members

        /// <summary>
        /// Uses the culture-sensitive string comparison; a null Title on this item throws.
        /// </summary>
        public int CompareTo(ClipItem other)
        {
            return this.Title.CompareTo(other.Title);
        }

        #endregion
    }

}
