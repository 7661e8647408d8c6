// Stand-in for SharePoint's SPFarm: the farm's build version, read from the site's content file App_Data/SharePoint.xml.
using System;
using System.Xml;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        private Version _BuildVersion;

        public static SPFarm Local
        {
            get
            {
                XmlDocument content = new XmlDocument();
                content.Load(SPSite.ContentFile);
                SPFarm farm = new SPFarm();
                farm._BuildVersion = new Version(content.DocumentElement.GetAttribute("BuildVersion"));
                return farm;
            }
        }

        public Version BuildVersion
        {
            get { return _BuildVersion; }
        }
    }
}
