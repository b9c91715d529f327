using System.IO;
using System.Xml;

namespace AlveZa
{
    /// <summary>
    /// Differences between two versions of reports' layout controls, kept in one file of a folder
    /// (DiffPatch.xml): Diffs records them, Patches applies them to a later conversion.
    /// </summary>
    public static class DiffPatch
    {
        const string FileName = "DiffPatch.xml";

        public class Diffs
        {
            readonly string folder;
            readonly XmlDocument diffs = new XmlDocument();

            public Diffs(string folder)
            {
                this.folder = folder;
                diffs.AppendChild(diffs.CreateElement("Diffs"));
            }

            /// <summary>
            /// Records for the report each attribute of after that before lacks or holds with
            /// another value (Set), and each element of after that before lacks (Add).
            /// </summary>
            public void Diff(string name, XmlDocument before, XmlDocument after)
            {
                XmlElement report = diffs.CreateElement("Report");
                report.SetAttribute("Name", name);
                Compare(before.DocumentElement, after.DocumentElement, "/" + Step(after.DocumentElement), report);
                diffs.DocumentElement.AppendChild(report);
            }

            void Compare(XmlElement before, XmlElement after, string path, XmlElement report)
            {
                foreach (XmlAttribute attribute in after.Attributes)
                {
                    if (before.GetAttribute(attribute.Name) != attribute.Value)
                    {
                        XmlElement set = diffs.CreateElement("Set");
                        set.SetAttribute("Path", path);
                        set.SetAttribute("Name", attribute.Name);
                        set.SetAttribute("Value", attribute.Value);
                        report.AppendChild(set);
                    }
                }
                foreach (XmlNode node in after.ChildNodes)
                {
                    if (!(node is XmlElement child))
                        continue;
                    string childPath = path + "/" + Step(child);
                    if (before.SelectSingleNode(childPath.Substring(path.Length + 1)) is XmlElement match)
                        Compare(match, child, childPath, report);
                    else
                    {
                        XmlElement add = diffs.CreateElement("Add");
                        add.SetAttribute("Path", path);
                        add.AppendChild(diffs.ImportNode(child, true));
                        report.AppendChild(add);
                    }
                }
            }

            /// <summary>
            /// The element's place among its siblings of the same name: *[local-name()='Item1'][1].
            /// </summary>
            static string Step(XmlElement element)
            {
                int index = 1;
                for (XmlNode node = element.PreviousSibling; node != null; node = node.PreviousSibling)
                    if (node is XmlElement && node.LocalName == element.LocalName)
                        index++;
                return string.Format("*[local-name()='{0}'][{1}]", element.LocalName, index);
            }

            public void End()
            {
                Directory.CreateDirectory(folder);
                diffs.Save(Path.Combine(folder, FileName));
            }
        }

        public class Patches
        {
            readonly XmlDocument patches = new XmlDocument();

            public Patches(string folder)
            {
                patches.Load(Path.Combine(folder, FileName));
            }

            /// <summary>
            /// Applies what was recorded for the report; paths the document lacks are passed over.
            /// </summary>
            public XmlDocument Patch(XmlDocument document, string name)
            {
                foreach (XmlElement report in patches.DocumentElement.ChildNodes)
                {
                    if (report.GetAttribute("Name") != name)
                        continue;
                    foreach (XmlElement change in report.ChildNodes)
                    {
                        XmlElement target = document.SelectSingleNode(change.GetAttribute("Path")) as XmlElement;
                        if (target == null)
                            continue;
                        if (change.Name == "Set")
                            target.SetAttribute(change.GetAttribute("Name"), change.GetAttribute("Value"));
                        else
                            target.AppendChild(document.ImportNode(change.FirstChild, true));
                    }
                }
                return document;
            }
        }
    }
}
