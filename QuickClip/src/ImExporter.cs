/*
 * Exports a clip group tree to an XML file and reads one back. Export writes a quickclip element
 * carrying the product version. It holds the given group, renamed root, with group elements for
 * child groups nested before item elements. Each item element stores the title as an attribute and
 * the content as its text. Import finds that root group and rebuilds groups and items recursively.
 * Both paths return false or null on any exception. They share a static XmlDocument, replaced on
 * each call and used by the helpers to create nodes, so calls must not overlap.
 */
using System.Xml;


namespace QuickClip
{
    public static class ImExporter
    {
        private static XmlDocument _doc;
        private static XmlDocument doc
        {
            get { return _doc; }
            set { _doc = value; }
        }

        public static bool Export(string filename, ClipGroup rootgroup)
        {
            try
            {
                doc = new XmlDocument();
                doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));
                XmlNode rootxmlgroup = doc.CreateElement("quickclip");
                SetAttribute(rootxmlgroup, "version", System.Windows.Forms.Application.ProductVersion);
                rootxmlgroup.AppendChild(GetGroupXML(rootgroup,"root"));
                doc.AppendChild(rootxmlgroup);
                doc.Save(filename);
                return true;
            }
            catch
            {
                return false;
            }
        }


        public static ClipGroup Import(string filename)
        {
            try
            {
                doc = new XmlDocument();
                // A null XmlResolver stops Load from resolving external DTDs or entities.
                doc.XmlResolver = null;
                doc.Load(filename);
                // Takes the first group named root under any quickclip element. With no match, the
                // null reaches XMLToGroup, reading its name throws, and Import returns null.
                XmlNode rootnode = doc.SelectSingleNode("//quickclip/group[@name='root']");
                return XMLToGroup(rootnode);
            }
            catch
            {
                return null;
            }
        }

        private static ClipGroup XMLToGroup(XmlNode Root)
        {
            ClipGroup item = new ClipGroup(GetNodeValue(Root, "@name"));
            if (Root != null)
            {
                // A bare element name matches only direct children, so each recursive call
                // rebuilds one level.
                XmlNodeList nodes = Root.SelectNodes("group");
                foreach (XmlNode node in nodes)
                {
                    item.ChildNodes.Add(XMLToGroup(node));
                }


                XmlNodeList items = Root.SelectNodes("item");
                foreach (XmlNode node in items)
                {
                    item.Items.Add(XMLToItem(node));
                }
            }
            return item;
        }

        private static ClipItem XMLToItem(XmlNode Root)
        {
            // The path "." reads the element's own text as the content. A missing title becomes an
            // empty string. The constructor sets both through properties, so imported items come
            // out dirty.
            return new ClipItem(GetNodeValue(Root, "@title"), GetNodeValue(Root, "."));
        }

        private static XmlNode GetGroupXML(ClipGroup group, string overridename)
        {
            XmlNode Xmlgroup = doc.CreateElement("group");
            // Only the top call passes an override; nested groups keep their own names.
            SetAttribute(Xmlgroup, "name", overridename == null ? group.Name : overridename);

            foreach (ClipGroup innergroup in group.ChildNodes)
            {
                Xmlgroup.AppendChild(GetGroupXML(innergroup,null));
            }
            
            foreach (ClipItem item in group.Items)
            {
                Xmlgroup.AppendChild(GetItemXML(item));
            }

            return Xmlgroup;
        }

        private static XmlNode GetItemXML(ClipItem item)
        {
            XmlNode xmlitem = doc.CreateElement("item");
            SetAttribute(xmlitem, "title", item.Title);
            // InnerText stores the content escaped, so markup inside a clip comes back as plain
            // text.
            xmlitem.InnerText = item.Content;
            return xmlitem;
        }

#region XML Helpers

        private static void SetAttribute(XmlNode Node, string name, string value)
        {
            XmlAttribute attr = doc.CreateAttribute(name);
            attr.InnerText = value;
            Node.Attributes.Append(attr);
        }

        private static string GetNodeValue(XmlNode root, string Path)
        {
            return GetNodeValue(root, Path, "");
        }

        /// <summary>
        /// Returns the InnerText of the first node matching the XPath relative to root, or
        /// DefaultValue when nothing matches.
        /// </summary>
        private static string GetNodeValue(XmlNode root, string Path, string DefaultValue)
        {
            XmlNode node = root.SelectSingleNode(Path);
            if (node != null)
                return node.InnerText;
            else
                return DefaultValue;


        }

#endregion
    }
}
