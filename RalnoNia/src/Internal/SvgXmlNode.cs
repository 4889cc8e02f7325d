using System.Runtime.CompilerServices;

namespace RalnoNia.Internal;

public struct SvgXmlAttr
{
    public View<char> Name;
    public View<char> Value;
    public unsafe SvgXmlAttr* Next;
}

public struct SvgXmlNode
{
    public int Tag;          // One of the SvgTag constants

    public View<char> TagName;   // Points to the XML element name (e.g., "path", "circle")
    public View<char> Text;      // Points to the inner text content if any exists between tags

    // --- Tree Linkage ---
    public unsafe SvgXmlAttr* FirstAttr;       // First attribute; the rest follow via Next
    public unsafe SvgXmlNode* FirstChild;      // First child element
    public unsafe SvgXmlNode* LastChild;       // Last child element
    public unsafe SvgXmlNode* NextSibling;     // Next element at the same depth
    public unsafe SvgXmlNode* Parent;          // Pointer linking up to the parent node
};
