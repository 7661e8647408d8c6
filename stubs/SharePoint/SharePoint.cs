// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): only the members that the Survey Archive web part calls,
// working over the site's content file App_Data/SharePoint.xml in place of SharePoint's content database.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Web.Hosting;
using System.Xml;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        private SPSite _Site;
        private SPWeb _Web;

        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                SPContext context = (SPContext)http.Items["SPContext"];
                if (context == null)
                {
                    context = new SPContext();
                    context._Site = new SPSite(http.Request.Url.AbsolutePath);
                    context._Web = context._Site.OpenWeb();
                    http.Items["SPContext"] = context;
                }
                return context;
            }
        }

        public SPSite Site
        {
            get { return _Site; }
        }

        public SPWeb Web
        {
            get { return _Web; }
        }
    }

    public class SPSite : IDisposable
    {
        private string _Path;
        private XmlDocument _Content = new XmlDocument();
        private XmlElement _Element;

        public SPSite(string requestUrl)
        {
            Uri uri;
            _Path = Uri.TryCreate(requestUrl, UriKind.Absolute, out uri) ? uri.AbsolutePath : requestUrl;
            _Content.Load(ContentFile);
            // When no Site element's Url is a prefix of the path, _Element stays null here and the
            // first use of RootWeb or OpenWeb fails with a NullReferenceException, whereas
            // SharePoint's constructor throws FileNotFoundException.
            _Element = LongestPrefix(_Content.DocumentElement.SelectNodes("Site"), _Path);
        }

        internal static string ContentFile
        {
            get { return HostingEnvironment.MapPath("~/App_Data/SharePoint.xml"); }
        }

        // a site or web is the one whose server-relative Url is the longest prefix of the path
        private static XmlElement LongestPrefix(XmlNodeList nodes, string path)
        {
            XmlElement found = null;
            int foundLength = -1;
            foreach (XmlElement node in nodes)
            {
                string url = node.GetAttribute("Url").TrimEnd('/');
                if ((path == url || path.StartsWith(url + "/")) && url.Length > foundLength)
                {
                    found = node;
                    foundLength = url.Length;
                }
            }
            return found;
        }

        public SPWeb RootWeb
        {
            get { return new SPWeb(this, (XmlElement)_Element.SelectSingleNode("Web")); }
        }

        public SPWeb OpenWeb()
        {
            return new SPWeb(this, LongestPrefix(_Element.SelectNodes(".//Web"), _Path));
        }

        public SPWeb OpenWeb(Guid gWebId)
        {
            foreach (XmlElement web in _Element.SelectNodes(".//Web"))
            {
                if (new Guid(web.GetAttribute("ID")) == gWebId)
                    return new SPWeb(this, web);
            }
            throw new ArgumentException("No web with ID " + gWebId + " in this site.");
        }

        internal void Save()
        {
            _Content.Save(ContentFile);
        }

        // releases the loaded content; the site can't be used after it
        public void Dispose()
        {
            _Content = null;
            _Element = null;
        }
    }

    public class SPWeb : IDisposable
    {
        private SPSite _Site;
        private XmlElement _Element;

        internal SPWeb(SPSite site, XmlElement element)
        {
            _Site = site;
            _Element = element;
        }

        public Guid ID
        {
            get { return new Guid(_Element.GetAttribute("ID")); }
        }

        public CultureInfo Locale
        {
            get { return new CultureInfo(_Element.GetAttribute("Locale")); }
        }

        public SPListCollection Lists
        {
            get { return new SPListCollection(_Element); }
        }

        // carries out the batch's Delete methods and saves the content file
        public void ProcessBatchData(string batchXml)
        {
            XmlDocument batch = new XmlDocument();
            batch.LoadXml(batchXml);
            foreach (XmlElement method in batch.SelectNodes("/Batch/Method"))
            {
                // Methods whose Cmd is not Delete are skipped here, and nothing is returned,
                // whereas SharePoint also carries out commands such as Save and returns a result
                // string for each method.
                if (method.SelectSingleNode("SetVar[@Name='Cmd']").InnerText != "Delete")
                    continue;
                SPList list = Lists.Find(new Guid(method.SelectSingleNode("SetList").InnerText));
                list.Delete(method.SelectSingleNode("SetVar[@Name='ID']").InnerText);
            }
            _Site.Save();
        }

        public void Dispose()
        {
            _Element = null;
        }
    }

    public class SPListCollection
    {
        private XmlElement _Web;

        internal SPListCollection(XmlElement web)
        {
            _Web = web;
        }

        public SPList this[string strListName]
        {
            get
            {
                foreach (XmlElement list in _Web.SelectNodes("List"))
                {
                    if (list.GetAttribute("Title") == strListName)
                        return new SPList(list);
                }
                throw new ArgumentException("List '" + strListName + "' does not exist at site with URL '" + _Web.GetAttribute("Url") + "'.");
            }
        }

        internal SPList Find(Guid listId)
        {
            foreach (XmlElement list in _Web.SelectNodes("List"))
            {
                if (new Guid(list.GetAttribute("ID")) == listId)
                    return new SPList(list);
            }
            throw new ArgumentException("No list with ID " + listId + " in this web.");
        }
    }

    public class SPList
    {
        private XmlElement _Element;

        internal SPList(XmlElement element)
        {
            _Element = element;
        }

        public Guid ID
        {
            get { return new Guid(_Element.GetAttribute("ID")); }
        }

        public int ItemCount
        {
            get { return _Element.SelectNodes("Item").Count; }
        }

        public SPFieldCollection Fields
        {
            get { return new SPFieldCollection(_Element.GetAttribute("Fields").Split(',')); }
        }

        // evaluates the CAML forms <Where><Eq>…</Eq></Where> and <OrderBy><FieldRef …/></OrderBy>
        public SPListItemCollection GetItems(SPQuery query)
        {
            XmlDocument caml = new XmlDocument();
            caml.LoadXml("<Query>" + query.Query + "</Query>");
            List<XmlElement> items = new List<XmlElement>();
            // Any other Where form, such as And, Or, Neq or Lt, is not found by this path, so
            // every item is returned, whereas SharePoint applies them all and compares values by
            // field type.
            XmlNode eq = caml.SelectSingleNode("/Query/Where/Eq");
            foreach (XmlElement item in _Element.SelectNodes("Item"))
            {
                if (eq == null || Compare(item.GetAttribute(((XmlElement)eq.SelectSingleNode("FieldRef")).GetAttribute("Name")), eq.SelectSingleNode("Value").InnerText) == 0)
                    items.Add(item);
            }

            XmlElement orderBy = (XmlElement)caml.SelectSingleNode("/Query/OrderBy/FieldRef");
            if (orderBy != null)
            {
                string name = orderBy.GetAttribute("Name");
                int direction = orderBy.GetAttribute("Ascending").ToUpper() == "FALSE" ? -1 : 1;
                items.Sort(delegate(XmlElement a, XmlElement b) { return direction * Compare(a.GetAttribute(name), b.GetAttribute(name)); });
            }
            return new SPListItemCollection(items);
        }

        // numbers compare as numbers, other values as text
        private static int Compare(string a, string b)
        {
            double x, y;
            if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out x) && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                return x.CompareTo(y);
            return String.CompareOrdinal(a, b);
        }

        internal void Delete(string itemId)
        {
            XmlNode item = _Element.SelectSingleNode("Item[@ID='" + itemId + "']");
            if (item != null)
                _Element.RemoveChild(item);
        }

        public void Update()
        {
            // the list's own properties are not changed here; ProcessBatchData has saved its items
        }
    }

    public class SPFieldCollection
    {
        private string[] _Names;

        internal SPFieldCollection(string[] names)
        {
            _Names = names;
        }

        public bool ContainsField(string fieldName)
        {
            return Array.IndexOf(_Names, fieldName) >= 0;
        }
    }

    public class SPQuery
    {
        private string _Query = "";

        public string Query
        {
            get { return _Query; }

            set { _Query = value; }
        }
    }

    public class SPListItemCollection : IEnumerable
    {
        private List<XmlElement> _Items;

        internal SPListItemCollection(List<XmlElement> items)
        {
            _Items = items;
        }

        public int Count
        {
            get { return _Items.Count; }
        }

        public SPListItem this[int index]
        {
            get { return new SPListItem(_Items[index]); }
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < _Items.Count; i++)
                yield return this[i];
        }
    }

    public class SPListItem
    {
        private XmlElement _Element;

        internal SPListItem(XmlElement element)
        {
            _Element = element;
        }

        public int ID
        {
            get { return int.Parse(_Element.GetAttribute("ID")); }
        }

        public string Title
        {
            get { return _Element.GetAttribute("Title"); }
        }

        // null where the item has no value
        public object this[string fieldName]
        {
            // A field name the list does not define also gives null here, whereas SharePoint
            // throws ArgumentException; values are always attribute strings, where SharePoint
            // gives typed values such as double or DateTime.
            get { return _Element.HasAttribute(fieldName) ? _Element.GetAttribute(fieldName) : null; }
        }
    }
}
