// Stand-in for the third-party AMS.Profile library (not served by NuGet): a small working
// replacement of its Config class, with only the members Pieces calls. It reads and writes
// entries of a .NET config file: <configuration><section><add key="entry" value="..."/>,
// the sections inside an element named GroupName when that is not null.
using System;
using System.IO;
using System.Xml;

namespace AMS.Profile
{
    public class Config
    {
        private string _Name;
        public string GroupName;

        public Config(string fileName)
        {
            _Name = fileName;
        }

        /// <summary>
        /// The entry's value, or null when the file, section or entry is missing.
        /// </summary>
        public object GetValue(string section, string entry)
        {
            if (File.Exists(_Name) == false)
                return null;
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(_Name);
            XmlElement add = FindEntry(doc, section, entry, false);
            return add == null ? null : add.GetAttribute("value");
        }

        /// <summary>
        /// Writes the entry, creating the file, group, section and entry where missing.
        /// </summary>
        public void SetValue(string section, string entry, object value)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            if (File.Exists(_Name))
                doc.Load(_Name);
            else
                doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
            FindEntry(doc, section, entry, true).SetAttribute("value", value == null ? "" : value.ToString());
            doc.Save(_Name);
        }

        private XmlElement FindEntry(XmlDocument doc, string section, string entry, bool create)
        {
            XmlElement parent = Child(doc, "configuration", create);
            if ((parent != null) && (GroupName != null))
                parent = Child(parent, GroupName, create);
            if (parent != null)
                parent = Child(parent, section, create);
            if (parent == null)
                return null;
            foreach (XmlElement node in parent.SelectNodes("add"))
            {
                if (node.GetAttribute("key") == entry)
                    return node;
            }
            if (create == false)
                return null;
            XmlElement add = doc.CreateElement("add");
            add.SetAttribute("key", entry);
            parent.AppendChild(add);
            return add;
        }

        private static XmlElement Child(XmlNode parent, string name, bool create)
        {
            XmlElement child = parent[name];
            if ((child == null) && create)
                child = (XmlElement)parent.AppendChild((parent.OwnerDocument ?? (XmlDocument)parent).CreateElement(name));
            return child;
        }
    }
}
