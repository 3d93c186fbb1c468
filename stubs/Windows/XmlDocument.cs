// Stand-in for Windows.Data.Xml.Dom (the WinRT XML DOM used for toast content), over System.Xml.
namespace Windows.Data.Xml.Dom;

public interface IXmlNode
{
    IXmlNode AppendChild(IXmlNode newChild);
}

public abstract class XmlDomNode(System.Xml.XmlNode node) : IXmlNode
{
    internal System.Xml.XmlNode Node { get; } = node;

    public string InnerText => Node.InnerText;

    public IXmlNode AppendChild(IXmlNode newChild)
    {
        Node.AppendChild(((XmlDomNode)newChild).Node);
        return newChild;
    }

    public IXmlNode? SelectSingleNode(string xpath) => Wrap(Node.SelectSingleNode(xpath));

    internal static XmlDomNode? Wrap(System.Xml.XmlNode? node) => node switch
    {
        null => null,
        System.Xml.XmlElement element => new XmlElement(element),
        System.Xml.XmlText text => new XmlText(text),
        _ => new XmlElement(node),
    };
}

public class XmlDocument() : XmlDomNode(new System.Xml.XmlDocument())
{
    private System.Xml.XmlDocument Document => (System.Xml.XmlDocument)Node;

    public void LoadXml(string xml) => Document.LoadXml(xml);

    public string GetXml() => Document.OuterXml;

    public XmlNodeList GetElementsByTagName(string tagName) =>
        new(Document.GetElementsByTagName(tagName).Cast<System.Xml.XmlNode>().Select(n => (IXmlNode)Wrap(n)!).ToList());

    public XmlText CreateTextNode(string data) => new(Document.CreateTextNode(data));
}

public class XmlElement(System.Xml.XmlNode node) : XmlDomNode(node)
{
    public void SetAttribute(string attributeName, string attributeValue) => ((System.Xml.XmlElement)Node).SetAttribute(attributeName, attributeValue);

    public string GetAttribute(string attributeName) => ((System.Xml.XmlElement)Node).GetAttribute(attributeName);
}

public class XmlText(System.Xml.XmlText node) : XmlDomNode(node)
{
}

public class XmlNodeList(IReadOnlyList<IXmlNode> nodes) : IReadOnlyList<IXmlNode>
{
    public IXmlNode this[int index] => nodes[index];
    public int Count => nodes.Count;
    public int Length => nodes.Count;
    public IEnumerator<IXmlNode> GetEnumerator() => nodes.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
