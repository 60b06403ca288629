// Stand-in for the clip server that QuickClip's Connector talks to, which is not here. It speaks
// Connector's protocol (XML requests posted to client/, XML answers with a response root) on
// localhost only and keeps every user's groups and snippets in memory for as long as it runs.
//   ClipServer.exe --port 8080 --user demo:secret [--user name:password ...]
//                  [--latest 2.1.0.0 --update-file path]   (offers that file as an update)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace ClipServer
{
    class Program
    {
        class Entry
        {
            public Guid ID, Owner;
            public DateTime CreateDate = DateTime.Now;
            public DateTime? LastModified;
        }

        class Group : Entry
        {
            public Guid? Parent;
            public string Name;
        }

        class Item : Entry
        {
            public Guid GroupID;
            public string Title, Content, Encrypted;
        }

        // user name -> lower-case hex MD5 of the UTF-8 password, as QuickClip sends it.
        static readonly Dictionary<string, string> Passwords = new Dictionary<string, string>();
        static readonly Dictionary<string, Guid> UserIDs = new Dictionary<string, Guid>();
        static readonly HashSet<Guid> SignedIn = new HashSet<Guid>();
        static readonly Dictionary<Guid, Group> Groups = new Dictionary<Guid, Group>();
        static readonly Dictionary<Guid, Item> Items = new Dictionary<Guid, Item>();
        static string Latest, UpdateFile, UpdateURL;

        static void Main(string[] args)
        {
            int port = 8080;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--latest": Latest = args[i + 1]; break;
                    case "--update-file": UpdateFile = Path.GetFullPath(args[i + 1]); break;
                    case "--user":
                        string[] user = args[i + 1].Split(new char[] { ':' }, 2);
                        Passwords[user[0]] = MD5(user[1]);
                        UserIDs[user[0]] = Guid.NewGuid();
                        break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            string baseURL = "http://localhost:" + port + "/";
            if (UpdateFile != null)
                UpdateURL = baseURL + "update/" + Path.GetFileName(UpdateFile);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(baseURL);
            listener.Start();
            Console.WriteLine("clip server listening on " + baseURL);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Serve(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static void Serve(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (context.Request.HttpMethod == "GET" && UpdateURL != null && context.Request.Url.AbsoluteUri == UpdateURL)
            {
                byte[] file = File.ReadAllBytes(UpdateFile);
                context.Response.ContentLength64 = file.Length;
                context.Response.OutputStream.Write(file, 0, file.Length);
                return;
            }
            if (context.Request.HttpMethod != "POST" || path != "/client/")
            {
                context.Response.StatusCode = 404;
                return;
            }

            XmlDocument request = new XmlDocument();
            request.Load(context.Request.InputStream);
            XmlDocument answer = new XmlDocument();
            answer.AppendChild(answer.CreateXmlDeclaration("1.0", "UTF-8", null));
            XmlElement response = answer.CreateElement("response");
            answer.AppendChild(response);
            Answer(request.DocumentElement, response);

            context.Response.ContentType = "text/xml; charset=utf-8";
            answer.Save(context.Response.OutputStream);
        }

        static void Answer(XmlElement request, XmlElement response)
        {
            string action = request.GetAttribute("action");
            if (action == "login")
            {
                string user = Value(request, "user");
                string hash;
                if (Passwords.TryGetValue(user, out hash) && hash == Value(request, "pass"))
                {
                    SignedIn.Add(UserIDs[user]);
                    Add(response, "login", UserIDs[user].ToString("N"));
                }
                else
                {
                    Add(response, "error", "Unknown user name or wrong password.");
                }
                return;
            }
            if (action == "checkupdate")
            {
                // Tells no user's data, so it is answered before sign-in too.
                bool newer = Latest != null && new Version(Latest) > new Version(Value(request, "version"));
                XmlElement info = Add(response, "updateinfo", null);
                Add(info, "updateavailable", newer ? "1" : "0");
                Add(info, "version", newer ? Latest : "");
                Add(info, "url", newer ? UpdateURL : "");
                return;
            }

            Guid owner;
            if (!Guid.TryParse(request.GetAttribute("userid"), out owner) || !SignedIn.Contains(owner))
            {
                Add(response, "error", "Not signed in.");
                return;
            }
            Guid id;
            switch (action)
            {
                case "getclip":
                    XmlElement groups = Add(response, "groups", null);
                    foreach (Group group in Groups.Values)
                    {
                        if (group.Owner != owner)
                            continue;
                        XmlElement node = Add(groups, "group", null);
                        node.SetAttribute("id", group.ID.ToString("N"));
                        node.SetAttribute("parent", group.Parent.HasValue ? group.Parent.Value.ToString("N") : "");
                        node.SetAttribute("name", group.Name);
                        SetDates(node, group.CreateDate, group.LastModified);
                    }
                    XmlElement items = Add(response, "items", null);
                    foreach (Item item in Items.Values)
                    {
                        if (item.Owner != owner)
                            continue;
                        XmlElement node = Add(items, "item", null);
                        node.SetAttribute("id", item.ID.ToString("N"));
                        node.SetAttribute("groupid", item.GroupID.ToString("N"));
                        node.SetAttribute("title", item.Title);
                        SetDates(node, item.CreateDate, item.LastModified);
                        node.SetAttribute("encrypted", item.Encrypted);
                        Add(node, "content", item.Content);
                    }
                    break;

                case "updategroup":
                    Group g = Take(Groups, Value(request, "id"), owner);
                    if (g == null)
                    {
                        Add(response, "error", "There is no such group.");
                        break;
                    }
                    Guid parent = new Guid(Value(request, "parent"));
                    g.Parent = parent == Guid.Empty ? (Guid?)null : parent;
                    g.Name = Value(request, "name");
                    Groups[g.ID] = g;
                    Add(response, "result", g.ID.ToString("N"));
                    break;

                case "updateitem":
                    Item i = Take(Items, Value(request, "id"), owner);
                    if (i == null)
                    {
                        Add(response, "error", "There is no such snippet.");
                        break;
                    }
                    i.GroupID = new Guid(Value(request, "groupid"));
                    i.Title = Value(request, "title");
                    i.Content = Value(request, "content");
                    i.Encrypted = Value(request, "encrypted");
                    Items[i.ID] = i;
                    Add(response, "result", i.ID.ToString("N"));
                    break;

                case "deletegroup":
                    // Deleting what is gone already is no error: QuickClip deletes the child groups
                    // and snippets of a deleted group one by one after the group itself.
                    id = new Guid(Value(request, "id"));
                    if (Find(Groups, id, owner) != null)
                        DeleteGroup(id);
                    Add(response, "result", id.ToString("N"));
                    break;

                case "deleteitem":
                    id = new Guid(Value(request, "id"));
                    if (Find(Items, id, owner) != null)
                        Items.Remove(id);
                    Add(response, "result", id.ToString("N"));
                    break;

                default:
                    Add(response, "error", "Unknown action " + action + ".");
                    break;
            }
        }

        static void DeleteGroup(Guid id)
        {
            Groups.Remove(id);
            foreach (Item item in new List<Item>(Items.Values))
            {
                if (item.GroupID == id)
                    Items.Remove(item.ID);
            }
            foreach (Group child in new List<Group>(Groups.Values))
            {
                if (child.Parent == id)
                    DeleteGroup(child.ID);
            }
        }

        static T Find<T>(Dictionary<Guid, T> entries, Guid id, Guid owner) where T : Entry
        {
            T entry;
            return entries.TryGetValue(id, out entry) && entry.Owner == owner ? entry : null;
        }

        /// <summary>
        /// A new entry for the all-zero id, else the owner's entry with that id, marked modified;
        /// null when there is none.
        /// </summary>
        static T Take<T>(Dictionary<Guid, T> entries, string id, Guid owner) where T : Entry, new()
        {
            Guid key = new Guid(id);
            if (key == Guid.Empty)
                return new T { ID = Guid.NewGuid(), Owner = owner };
            T entry = Find(entries, key, owner);
            if (entry != null)
                entry.LastModified = DateTime.Now;
            return entry;
        }

        static void SetDates(XmlElement node, DateTime createDate, DateTime? lastModified)
        {
            node.SetAttribute("createdate", createDate.ToString("s"));
            node.SetAttribute("lastmodified", lastModified.HasValue ? lastModified.Value.ToString("s") : "");
        }

        static string Value(XmlElement request, string name)
        {
            XmlNode node = request.SelectSingleNode(name);
            return node == null ? "" : node.InnerText;
        }

        static XmlElement Add(XmlElement parent, string name, string text)
        {
            XmlElement node = parent.OwnerDocument.CreateElement(name);
            if (text != null)
                node.InnerText = text;
            parent.AppendChild(node);
            return node;
        }

        static string MD5(string value)
        {
            StringBuilder hex = new StringBuilder(32);
            foreach (byte b in System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(value)))
                hex.Append(b.ToString("x2"));
            return hex.ToString();
        }
    }
}
