/*
 * Namespace-agnostic lookups over LINQ to XML elements and attributes, small value accessors with
 * defaults, escaping of XML special characters, and a routine that cuts a tree in two at a chosen
 * element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Scriptorium
{
	internal static class XmlHelpers
	{
		internal static IEnumerable<XElement> ElementsAnyNs<T>(this T container, string localName) where T : System.Xml.Linq.XContainer
		{
			return container.Elements().Where(e => e.Name.LocalName == localName);
		}

		internal static XElement ElementAnyNs<T>(this T container, string localName) where T : XContainer
		{
			foreach (XElement element in container.Elements())
				if (element.Name.LocalName == localName)
					return element;
			return null;
		}

		/// <summary>
		/// Lowercases each attribute's local name before comparing, so attributeName must be given
		/// in lowercase; an absent attribute yields "" rather than null.
		/// </summary>
		internal static string AttributeAnyNsValue(this XElement element, string attributeName)
		{
			foreach (XAttribute attribute in element.Attributes())
				if (attribute.Name.LocalName.ToLower() == attributeName)
					return attribute.Value;
			return "";
		}

		/// <summary>
		/// Returns defaultValue both when the attribute is absent and when its first match fails to
		/// parse as an int.
		/// </summary>
		internal static int AttributeAnyNsIntValue(this XElement element, string attributeName, int defaultValue)
		{
            foreach (XAttribute attribute in element.Attributes())
                if (attribute.Name.LocalName.ToLower() == attributeName)
                {
                    int intValue;
                    if (!int.TryParse(attribute.Value, out intValue))
                        intValue = defaultValue;
                    return intValue;
                }
            return defaultValue;
		}

		internal static string AttributeValue(this XElement element, XName attributeName, string defaultValue)
		{
			XAttribute attribute = element.Attribute(attributeName);
			return (attribute != null) ? attribute.Value : defaultValue;
		}

		internal static string ChildElementValue(this XElement element, XName childElementName, string defaultValue)
		{
			XElement childElement = element.Element(childElementName);
			return (childElement != null) ? childElement.Value : defaultValue;
		}

		/// <summary>
		/// Because a missing attribute reads as "", an empty reference matches the first element
		/// lacking the attribute.
		/// </summary>
		internal static XElement ElementByRef(this IEnumerable<XElement> elements, string idAttribute, string reference)
		{
			foreach (XElement element in elements)
				if (element.AttributeAnyNsValue(idAttribute) == reference)
					return element;
			return null;
		}

		internal static string GetChildElementValue(this XElement element, XName childName)
		{
			XElement x = element.Element(childName);
			return (x != null) ? x.Value : null;
		}

		internal static string Entititize(this string value)
		{
			// "&" is replaced first so the ampersands introduced by the later replacements are not
			// escaped again.
			return value.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");
		}

		/// <summary>
		/// Moves everything before breakElement into shallow copies of each ancestor, climbing
		/// until a body element or the root is reached, and returns the outermost copy;
		/// breakElement and what follows stay in the original tree. For body &gt; div &gt; (p1, p2)
		/// split at p2, p1 goes into a new div, which is placed after body's earlier children in a
		/// new body.
		/// </summary>
		internal static XElement SplitTree(XElement root, XElement breakElement)
		{
			XElement extraBranch = null;
			while (true)
			{
				XElement parent = breakElement.Parent;

				XElement wrap = new XElement(parent.Name);
				foreach (XAttribute xAttribute in parent.Attributes())
					wrap.Add(new XAttribute(xAttribute));

				// Move nodes from parent to wrap up to breakElement
				XNode node;
				XNode nextNode;
				for (node = parent.FirstNode; node != breakElement; node = nextNode)
				{
					nextNode = node.NextNode;
					// Detaching the node before adding it moves it rather than copying it, so the
					// original parent keeps only breakElement and what follows it.
					node.Remove();
					wrap.Add(node);
				}

				// Close branch for previous level
				if (extraBranch != null)
					wrap.Add(extraBranch);

				// Exit loop if it is end of document - either body is reached or no parents left
				if ((wrap.Name.LocalName.ToLower() == "body") || parent.Parent == null)
					return wrap;

				breakElement = parent;
				extraBranch = wrap;
			}
		}

	}
}
