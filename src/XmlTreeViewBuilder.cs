using System.Windows.Forms;
using System.Xml;

namespace VEIW32
{
    /// <summary>
    /// Fills a TreeView from an XmlDocument: a node for each element, labelled with its name, with
    /// its attributes ("name = value") and its texts as child nodes.
    /// </summary>
    public class XmlTreeViewBuilder
    {
        private XmlDocument Document;
        private TreeView Tree;

        public XmlTreeViewBuilder(XmlDocument document, TreeView tree)
        {
            this.Document = document;
            this.Tree = tree;
        }

        public TreeView GetTreeView()
        {
            Tree.BeginUpdate();
            Tree.Nodes.Clear();
            AddElement(Document.DocumentElement, Tree.Nodes);
            Tree.ExpandAll();
            Tree.EndUpdate();
            return Tree;
        }

        private void AddElement(XmlElement element, TreeNodeCollection parent)
        {
            TreeNode node = parent.Add(element.Name);
            foreach (XmlAttribute attribute in element.Attributes)
            {
                node.Nodes.Add(attribute.Name + " = " + attribute.Value);
            }
            foreach (XmlNode child in element.ChildNodes)
            {
                if (child is XmlElement)
                    AddElement((XmlElement)child, node.Nodes);
                else if (child is XmlText || child is XmlCDataSection)
                    node.Nodes.Add(child.Value);
            }
        }
    }
}
