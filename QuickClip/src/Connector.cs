/*
 * Connects the client to a server by posting XML over HTTP and turning the replies into clip
 * groups, items, login state and update info. Each call goes through GetXML, which wraps an action
 * and its parameters in a request element stamped with the user id, culture and version, posts it
 * to BaseURL + ClientURL, and returns the response element. Login must succeed first, because it
 * stores the UserID sent with later requests and the Password used to encrypt and decrypt item
 * content. GetClip loads the flat group and item lists and hands them to ClipGroupTreeBuilder.
 * SaveClipGroup and SaveClipItem write single records and copy back the id the server returns.
 * Progress is reported through the StatusChange event.
 */
using System;
using System.Net;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuickClip
{
    public static class Connector
    {
        /// <summary>
        /// Guid.Empty means not logged in; CreateRequest then leaves out the userid attribute.
        /// </summary>
        private static Guid _UserID = Guid.Empty;
        private static System.Security.SecureString _Pass = null;
        /// <summary>
        /// BaseURL and ClientURL are joined by plain concatenation, so with these defaults requests
        /// go to "localhost/client/"; the slashes must be part of the values.
        /// </summary>
        private static String _BaseURL = "localhost/";
        private static String _ClientURL = "client/";
        public delegate void StatusChangeEventHandler(ConnectorStatusEvent e);

        /// <summary>
        /// Backing delegate for StatusChange; GetXML and Login test it for null before raising it,
        /// while other methods raise it directly.
        /// </summary>
        private static StatusChangeEventHandler statusChange;
        public static event StatusChangeEventHandler StatusChange
        {
            add { statusChange += value; }
            remove { statusChange -= value; }
        }

        public static Guid UserID
        {
            get { return _UserID; }
            private set { _UserID = value; }
        }

        public static System.Security.SecureString Password
        {
            get { return _Pass; }
            set { _Pass = value; }
        }

        /// <summary>
        /// Plain-text form of the stored login password, used as the password for item content
        /// encryption in ParseItems and SaveClipItem.
        /// </summary>
        public static string EncryptionPassword
        {
            get { return DecodeSecurePassword(Password); }
        }

        public static string DecodeSecurePassword(System.Security.SecureString value)
        {
            // Copies the SecureString into an unmanaged BSTR and reads that back as a managed
            // string.
            return System.Runtime.InteropServices.Marshal.PtrToStringBSTR(System.Runtime.InteropServices.Marshal.SecureStringToBSTR(value));
        }


        public static String BaseURL
        {
            get { return _BaseURL; }
            set { _BaseURL = value; }
        }

        public static String ClientURL
        {
            get { return _ClientURL; }
            set { _ClientURL = value; }
        }

        private static XmlNode GetXML(string Action)
        {
            return GetXML(Action, new List<KeyValuePair<string, string>>());
        }

        private static XmlNode GetXML(string Action, string Key, string Value)
        {
            List<KeyValuePair<string, string>> xList = new List<KeyValuePair<string, string>>();
            xList.Add(new KeyValuePair<string, string>(Key, Value));
            return GetXML(Action, xList);
        }

        /// <summary>
        /// Returns the response element when the status is OK and the body parses, or null when the
        /// status is something else or the body has no response element. Failures while sending or
        /// parsing are rethrown as exceptions carrying a translated message.
        /// </summary>
        private static XmlNode GetXML(string Action, List<KeyValuePair<string, string>> Parameters)
        {
            XmlDocument xOut = new XmlDocument();
            XmlDocument xRet = new XmlDocument();
            XmlNode rRoot = null;
            HttpWebResponse hRes = null;

            if (statusChange!= null)
            {
                statusChange(new ConnectorStatusEvent(String.Format(Translator.GetString("stSendRequest"), Action)));
            }

            try
            {
                //construct request
                xOut.AppendChild(xOut.CreateXmlDeclaration("1.0", "UTF-8", null));
                XmlElement iReq = xOut.CreateElement("request");
                xOut.AppendChild(CreateRequest(iReq, Action, Parameters));

                //send request
                byte[] bOut = System.Text.Encoding.UTF8.GetBytes(xOut.InnerXml);
                HttpWebRequest hReq = (HttpWebRequest)HttpWebRequest.Create(Connector.BaseURL + Connector.ClientURL);
                hReq.Method = "POST";
                hReq.ContentLength = bOut.Length;
                hReq.ContentType = "text/xml; encoding='utf-8'";
                Stream oReq = hReq.GetRequestStream();
                oReq.Write(bOut, 0, bOut.Length);
                oReq.Close();

                //get response
                hRes = (HttpWebResponse)hReq.GetResponse();
            }
            catch (Exception ex)
            {
                // Building, sending or receiving failures all surface as one translated error,
                // with the cause kept as the inner exception.
                throw new Exception(Translator.GetString("errSendRequest"), ex);
            }

            if (hRes.StatusCode == HttpStatusCode.OK)
            {
                //parse result to xml
                try
                {
                    Stream iRes = hRes.GetResponseStream();
                    XmlTextReader xmlIn = new XmlTextReader(iRes);
                    xRet.Load(xmlIn);
                    iRes.Close();
                }
                catch 
                {
                    hRes.Close();
                    throw new Exception(Translator.GetString("errParseResults"));
                }

                // The "//" path finds a response element anywhere in the document, not only at the
                // root.
                rRoot = xRet.SelectSingleNode("//response");

                if (rRoot != null)
                {
                    // Selects direct error and msg children in document order; each one opens a
                    // modal box, and an error does not stop the method, so the caller still gets
                    // rRoot.
                    XmlNodeList msgNodes = rRoot.SelectNodes("error|msg");
                    if (msgNodes.Count > 0)
                    {
                        foreach (XmlElement msgNode in msgNodes)
                        {
                            switch (msgNode.Name)
                            {
                                case "error":
                                    MessageBox.Show(msgNode.InnerText, Translator.GetString("errTitle"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                    break;
                                default:
                                    // Message boxes for msg nodes take their caption from the
                                    // node's title attribute, or an empty caption when it is
                                    // absent.
                                    MessageBox.Show(msgNode.InnerText, GetNodeValue(msgNode, "@title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    break;
                            }
                        }
                    }
                }
                               

                if (statusChange != null)
                {
                    statusChange(new ConnectorStatusEvent(Translator.GetString("stDone")));
                }
            }

            // Reached on both branches, so the response is closed whether or not the status was
            // OK.
            hRes.Close();
            return rRoot;
        }

        private static String GetAttribute(XmlElement Node, String Name)
        {
            return GetAttribute(Node, Name, "");
        }

        /// <summary>
        /// Returns Default when the attribute is missing, so callers get an empty string rather
        /// than null.
        /// </summary>
        private static String GetAttribute(XmlElement Node, String Name, String Default)
        {
            if (Node.Attributes[Name] != null)
            {
                return Node.Attributes[Name].Value;
            }
            else
            {
                return Default;
            }
        }

        /// <summary>
        /// An empty or missing value becomes null (no parent); malformed text throws
        /// FormatException, which the parse loops wrap.
        /// </summary>
        private static Guid? GetNullableGUID(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return null;
            }
            else
            {
                return new Guid(value);
            }
        }

        private static Guid GetGUID(string value)
        {
            return new Guid(value);
        }

        private static DateTime? GetNullableDate(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return null;
            }
            else
            {
                return GetIsoDate(value);
            }
        }

        /// <summary>
        /// The "s" pattern is the sortable yyyy-MM-ddTHH:mm:ss form with no fraction or offset; any
        /// other form throws.
        /// </summary>
        private static DateTime GetIsoDate(string value)
        {
            return DateTime.ParseExact(value, "s", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static bool GetBool(string value)
        {
            // False for "false" or "no" in any case, for "0", and for null or empty; anything
            // else, such as "1", "yes" or "2", counts as true.
            if (String.Compare(value, Boolean.FalseString, true) == 0 || String.Compare(value, "0") == 0 || String.Compare(value, "no", true) == 0 || String.IsNullOrEmpty(value))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        private static string GetNodeValue(XmlNode root, string path)
        {
            return GetNodeValue(root, path, "");
        }

        private static string GetNodeValue(XmlNode root, string path, string defaultvalue)
        {
            // The XPath path is evaluated relative to root, and only the first match's InnerText
            // is returned.
            XmlNode currentNode = root.SelectSingleNode(path);
            if (currentNode != null)
            {
                return currentNode.InnerText;
            }
            else
            {
                return defaultvalue;
            }
            
        }

        /// <summary>
        /// Sends a request to the server to fetch the remote database and builds the group tree from it
        /// </summary>
        public static ClipGroup GetClip()
        {
            System.Xml.XmlNode response = GetXML("getclip");
            // Groups and items arrive as flat lists; each record carries its parent link in
            // ParentID or GroupID for the tree builder.
            ClipGroupList groups = ParseGroups(response.SelectSingleNode("groups"));
            ClipItemList items = ParseItems(response.SelectSingleNode("items"));

            statusChange(new ConnectorStatusEvent(Translator.GetString("stBuildTree")));
            ClipGroupTreeBuilder builder = new ClipGroupTreeBuilder(groups, items);

            statusChange(new ConnectorStatusEvent(Translator.GetString("stDone")));
            return builder.Root;
        }

        /// <summary>
        /// A missing groups node yields an empty list; one bad group node aborts the whole parse
        /// with an XmlException wrapping the cause.
        /// </summary>
        private static ClipGroupList ParseGroups(XmlNode Response)
        {
            ClipGroupList res = new ClipGroupList();
            statusChange(new ConnectorStatusEvent(Translator.GetString("stParseGroups")));

            if (Response != null)
            {
                ClipGroup cGroup;
                XmlNodeList grpNodes = Response.SelectNodes("group");

                foreach (XmlElement grpNode in grpNodes)
                {
                    try
                    {
                        cGroup = new ClipGroup();
                        cGroup.ID = GetGUID(GetAttribute(grpNode, "id"));
                        cGroup.ParentID = GetNullableGUID(GetAttribute(grpNode, "parent"));
                        cGroup.Name = GetAttribute(grpNode, "name");
                        cGroup.CreateDate = GetIsoDate(GetAttribute(grpNode, "createdate"));
                        cGroup.LastModified = GetNullableDate(GetAttribute(grpNode, "lastmodified"));
                        // Clears the dirty flag that the Name setter just raised, so freshly
                        // loaded groups are not sent back on the next save.
                        cGroup.IsDirty = false;

                        res.Add(cGroup);
                    }
                    catch (Exception ex)
                    {
                        throw new XmlException(Translator.GetString("errParseGroups"), ex);
                    }
                }
            }

            return res;
        }

        private static ClipItemList ParseItems(XmlNode Response)
        {
            ClipItemList res = new ClipItemList();
            statusChange(new ConnectorStatusEvent(Translator.GetString("stParseItems")));

            if (Response != null)
            {
                // The salt is the lower-cased product name, the same salt SaveClipItem uses, which
                // lets content written by one be read by the other.
                Encryption xEnc = new Encryption(System.Windows.Forms.Application.ProductName.ToLower());

                ClipItem cItem;
                XmlNodeList itmNodes = Response.SelectNodes("item");
                foreach (XmlElement itmNode in itmNodes)
                {
                    try
                    {
                        cItem = new ClipItem();
                        cItem.ID = GetGUID(GetAttribute(itmNode, "id"));
                        cItem.GroupID = GetGUID(GetAttribute(itmNode, "groupid"));
                        cItem.Title = GetAttribute(itmNode, "title");
                        cItem.CreateDate = GetIsoDate(GetAttribute(itmNode, "createdate"));
                        cItem.LastModified = GetNullableDate(GetAttribute(itmNode, "lastmodified"));

                        XmlNode cntNode = itmNode.SelectSingleNode("content");
                        if (cntNode != null)
                        {
                            // Encrypted content is decrypted with the login password and left
                            // clean. Plain content is marked dirty, so the next save uploads it
                            // again, and SaveClipItem sends all content encrypted.
                            if (GetBool(GetAttribute(itmNode, "encrypted")))
                            {
                                cItem.Content = xEnc.Decrypt(cntNode.InnerText, EncryptionPassword);
                                cItem.IsDirty = false;
                            }
                            else
                            {
                                cItem.Content = cntNode.InnerText;
                                cItem.IsDirty = true;                            
                            }
                        }

                        res.Add(cItem);
                    }
                    catch (Exception ex)
                    {
                        throw new XmlException(Translator.GetString("errParseItems"), ex);
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Returns false on any exception, so a failed request, a bad id or a missing result
        /// element leaves the item for the caller to retry. A deleted item whose ID is still empty
        /// is not sent, and the method returns true.
        /// </summary>
        public static bool SaveClipItem(ClipItem Item)
        {
            try
            {
                String rAction = "";
                bool itemOK = true;

                statusChange(new ConnectorStatusEvent(String.Format(Translator.GetString("stSaveItem"), Item.Title)));

                List<KeyValuePair<string, string>> keys = new List<KeyValuePair<string, string>>();
                keys.Add(new KeyValuePair<string, string>("id", Item.ID.ToString("N")));
                if (Item.IsDeleted)
                {
                    // An empty ID means the item never reached the server, so there is nothing to
                    // delete there.
                    itemOK = (Item.ID != Guid.Empty);
                    rAction = "deleteitem";
                }
                else
                {
                    Encryption xEnc = new Encryption(System.Windows.Forms.Application.ProductName.ToLower());

                    rAction = "updateitem";
                    keys.Add(new KeyValuePair<string, string>("groupid", Item.GroupID.ToString("N")));
                    keys.Add(new KeyValuePair<string, string>("title", Item.Title));
                    // Content is encrypted with the same product-name salt and login password that
                    // ParseItems uses to decrypt it, and flagged "1" so GetBool reads it as
                    // encrypted.
                    keys.Add(new KeyValuePair<string, string>("content", xEnc.Encrypt(Item.Content, EncryptionPassword)));
                    keys.Add(new KeyValuePair<string, string>("encrypted", "1"));
                }

                if (itemOK)
                {
                    XmlNode xRes = GetXML(rAction, keys);
                    // The server's result text becomes the item's id; if it is missing, an empty
                    // string reaches the Guid constructor, which throws, and the catch returns
                    // false.
                    Item.ID = new Guid(GetResultCode(xRes));
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same flow as SaveClipItem: a deleted group sends deletegroup, any other group sends
        /// updategroup with parent and name, and the returned result becomes the group's id.
        /// </summary>
        public static bool SaveClipGroup(ClipGroup Group)
        {
            try
            {
                String rAction = "";
                bool itemOK = true;

                statusChange(new ConnectorStatusEvent(String.Format(Translator.GetString("stSaveGroup"), Group.Name)));

                List<KeyValuePair<string, string>> keys = new List<KeyValuePair<string, string>>();
                keys.Add(new KeyValuePair<string, string>("id", Group.ID.ToString("N")));                
                if (Group.IsDeleted)
                {
                    itemOK = (Group.ID != Guid.Empty);
                    rAction = "deletegroup";
                }
                else
                {
                    rAction = "updategroup";
                    // A root group has no parent, so GetValueOrDefault sends Guid.Empty, which the
                    // "N" format writes as 32 zeros without hyphens.
                    keys.Add(new KeyValuePair<string, string>("parent", Group.ParentID.GetValueOrDefault().ToString("N")));
                    keys.Add(new KeyValuePair<string, string>("name", Group.Name));
                }

                if (itemOK)
                {
                    XmlNode xRes = GetXML(rAction, keys);
                    // Going through the ID setter copies the new id into child ParentIDs and item
                    // GroupIDs before ClipGroup.Save saves them.
                    Group.ID = new Guid(GetResultCode(xRes));
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static String GetResultCode(XmlNode Node)
        {
            return GetResultCode(Node, "");
        }

        private static String GetResultCode(XmlNode Node, String Default)
        {
            // Looks only at a direct result child of the response element.
            XmlNode xResult = Node.SelectSingleNode("result");
            if (xResult != null)
            {
                return xResult.InnerText;
            }
            else
            {
                return Default;
            }
        }

        /// <summary>
        /// Returns true only when the reply contains a login element whose text parses as a
        /// non-empty Guid. Unparseable text throws out of this method.
        /// </summary>
        public static bool Login(string Username, System.Security.SecureString Pass)
        {
            if (statusChange != null)
            {
                statusChange(new ConnectorStatusEvent(String.Format(Translator.GetString("stSendLogin"), Username)));
            }

            // Clearing state first means a failed login leaves the client logged out, and the
            // login request itself carries no userid attribute.
            UserID = Guid.Empty;
            Password = null;

            Encryption xHash = new Encryption();

            List<KeyValuePair<string, string>> keys = new List<KeyValuePair<string, string>>();            
            keys.Add(new KeyValuePair<string, string>("user", Username));
            // The password is sent as the lowercase hex MD5 of its UTF-8 text.
            keys.Add(new KeyValuePair<string, string>("pass", xHash.MD5(DecodeSecurePassword(Pass))));

            XmlNode xRes = GetXML("login", keys);
            XmlNode xLogin = xRes.SelectSingleNode("login");
            if (xLogin != null)
            {
                UserID = new Guid(xLogin.InnerText);
                // Keeps a copy of the SecureString, so later changes to or disposal of the
                // caller's instance do not affect EncryptionPassword.
                Password = Pass.Copy();
            }
            return (UserID != Guid.Empty);
        }

        /// <summary>
        /// Sends the running product version; if the reply has no updateinfo node, the returned
        /// object keeps its defaults (UpdateAvailable false, URL and Version null).
        /// </summary>
        public static ProductUpdate CheckUpdate()
        {
            ProductUpdate PU = new ProductUpdate();
            XmlNode xRes = GetXML("checkupdate", "version", System.Windows.Forms.Application.ProductVersion);
            XmlNode xRoot = xRes.SelectSingleNode("updateinfo");
            if (xRoot != null)
            {
                PU.UpdateAvailable = GetBool(GetNodeValue(xRoot, "updateavailable"));
                PU.Version = GetNodeValue(xRoot, "version");
                PU.URL = GetNodeValue(xRoot, "url");
            }

            return PU;
        }

        public static void DownloadUpdate(ProductUpdate PU)
        {
            System.Windows.Forms.SaveFileDialog fDialog = new System.Windows.Forms.SaveFileDialog();
            fDialog.Title = Translator.GetString("sfDownloadTitle");
            // Suggests the last path segment of the update URL as the file name.
            fDialog.FileName = System.IO.Path.GetFileName(PU.URL);
            if (fDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Shows 0 percent before any progress event arrives.
                statusChange(new ConnectorStatusEvent(String.Format(Translator.GetString("stDownloadingUpdate"), 0), Properties.Icon_Resources.download));
                FileDownloader FD = new FileDownloader(PU.URL, fDialog.FileName);
                FD.OnDownloadComplete += new FileDownloader.DownloadCompleteHandler(fd_OnDownloadComplete);
                FD.OnDownloadProgress += new System.Net.DownloadProgressChangedEventHandler(fd_OnDownloadProgress);
            }
        }

        private static void fd_OnDownloadProgress(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            statusChange(new ConnectorStatusEvent(String.Format(Translator.GetString("stDownloadingUpdate"), e.ProgressPercentage), Properties.Icon_Resources.download));
        }

        /// <summary>
        /// On success it runs the downloaded file and exits the application; on failure with an
        /// error it shows the error's message; otherwise nothing happens.
        /// </summary>
        private static void fd_OnDownloadComplete(object sender, DownloadCompleteEventArgs e)
        {
            if (e.DownloadOK)
            {
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.FileName = e.Filename;                
                process.Start();
                System.Windows.Forms.Application.Exit();
            }
            else if (e.Error != null)
            {
                statusChange(new ConnectorStatusEvent(e.Error.Message, Properties.Icon_Resources.app));
            }
        }

        /// <summary>
        /// Adds metadata attributes to the request element, then one child element per parameter in
        /// list order, so Login produces a request with action "login" and user and pass child
        /// elements.
        /// </summary>
        private static XmlElement CreateRequest(XmlElement Root, String Action, List<KeyValuePair<String, String>> Parameters)
        {
            AppendAttribute(Root, "action", Action);

            if (UserID != Guid.Empty)
            {
                AppendAttribute(Root, "userid", Connector.UserID.ToString("N"));
            }

            AppendAttribute(Root, "lcid", System.Globalization.CultureInfo.CurrentCulture.LCID.ToString());
            AppendAttribute(Root, "culture", System.Globalization.CultureInfo.CurrentCulture.ToString());
            AppendAttribute(Root, "version", System.Windows.Forms.Application.ProductVersion);
            AppendAttribute(Root, "ln", Translator.GetString("urllncode"));

            foreach (KeyValuePair<string, string> kvp in Parameters)
            {
                AppendNode(Root, kvp.Key, kvp.Value);
            }

            return Root;
        }

        /// <summary>
        /// Setting InnerText escapes characters such as &lt; and &amp;, so parameter values cannot
        /// break the request XML.
        /// </summary>
        private static XmlElement AppendNode(XmlElement Root, String Name, String value)
        {
            XmlElement res = Root.OwnerDocument.CreateElement(Name);
            res.InnerText = value;
            Root.AppendChild(res);
            return res;
        }

        private static XmlAttribute AppendAttribute(XmlElement Root, String Name, String value)
        {
            XmlAttribute res = Root.OwnerDocument.CreateAttribute(Name);
            res.InnerText = value;
            Root.Attributes.Append(res);
            return res;
        }
    }

    /// <summary>
    /// Plain data holder filled by CheckUpdate and read by DownloadUpdate.
    /// </summary>
    public class ProductUpdate
    {

        public bool UpdateAvailable { get; set; }
        public string URL { get; set; }
        public string Version { get; set; }
        
        public ProductUpdate()
        {

        }
    }
}
