// Stands in for Android.Util.IAttributeSet (the XML attributes a view is inflated with).
// NOTE for the LayoutInflater (a1): build a `XmlAttributeSet`, call Add(namespaceUri, localName, value) for each
// XML attribute of the element (namespaceUri may be null/"" for unprefixed ones), and pass it to the view's
// (Context, IAttributeSet) constructor. GetAttributeValue(ns, name) returns the raw string or null;
// GetAttributeValue(name) matches the local name in any namespace.
using System;
using System.Collections.Generic;

namespace Android.Util
{
    public interface IAttributeSet
    {
        int AttributeCount { get; }
        string GetAttributeName(int index);
        string GetAttributeValue(int index);
        string GetAttributeValue(string namespaceUri, string name);
    }

    public class XmlAttributeSet : IAttributeSet
    {
        private readonly List<(string Ns, string Name, string Value)> attributes = new List<(string, string, string)>();

        public string TagName { get; set; }

        public void Add(string namespaceUri, string name, string value)
        {
            attributes.Add((namespaceUri ?? "", name, value));
        }

        public int AttributeCount => attributes.Count;

        public string GetAttributeName(int index) => attributes[index].Name;

        public string GetAttributeValue(int index) => attributes[index].Value;

        public string GetAttributeValue(string namespaceUri, string name)
        {
            foreach (var a in attributes)
            {
                if (a.Name == name && (namespaceUri == null || a.Ns == namespaceUri))
                {
                    return a.Value;
                }
            }
            return null;
        }

        public string GetAttributeValue(string name) => GetAttributeValue(null, name);
    }
}
