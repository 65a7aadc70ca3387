/*
 * Extension methods on XmlDocument that create elements and attributes when the caller knows only
 * a namespace prefix. The prefix is turned into a URI by GetNamespaceUri, which walks a namespace
 * manager that AODL builds over the document's name table. CreateNode and
 * CreateAttributeWithPrefix both depend on that lookup, so they only produce namespaced items for
 * prefixes AODL registers. An unknown prefix gives a null URI, which is passed on unchanged.
 */
using System;
using System.Xml;
using AODL.Document.TextDocuments;


namespace QuaraNo.Common.aodl
{
    public static class XmlNodeExtensions
    {
        #region "DocumentCreator Support Methods"

        /// <summary>
        /// Create a new <see cref="XmlNode"/> with a specified name, prefix.
        /// <remarks>
        /// The <see cref="XmlDocument"/> is not associated with any document.
        /// </remarks>
        /// <remarks>
        /// The prefix must be registered into the namespacemanager of the document
        /// </remarks>
        /// <param name="xmlDoc"><see cref="XmlDocument"/> where the element is
        ///         create.</param>
        /// <param name="name">The name of the new element.</param>
        /// <param name="prefix">The prefix</param>
        /// <returns>The created <see cref="XmlElement"/>.</returns>
        /// </summary>
        public static XmlNode CreateNode(this XmlDocument xmlDoc, string name, string prefix)
        {
            if (xmlDoc == null)
            {
                throw new ArgumentNullException(nameof(xmlDoc),
                 "There is no XmlDocument loaded");
            }
            // The URI comes from AODL's fixed prefix table, not from declarations already present
            // in this document.
            string uri = xmlDoc.GetNamespaceUri(prefix);
            return xmlDoc.CreateElement(prefix, name, uri);
        }

        /// <summary>
        /// Get the namespace of the prefix
        /// </summary>
        /// <param name="prefix">The prefix</param>
        /// <param name="xmlDoc"><see cref="XmlDocument"/> where the element is
        ///         create.</param>
        /// <returns>The string of the Uri</returns>
        public static string GetNamespaceUri(this XmlDocument xmlDoc, string prefix)
        {
            //Create a namespace manager
            // use a standard manager from AODL
            XmlNamespaceManager nsmgr = xmlDoc.GetNamespaceManager();
            // Enumerating an XmlNamespaceManager yields its prefix strings, so each item is
            // compared with the requested prefix and then resolved.
            foreach (string item in nsmgr)
            {
                if (prefix == item)
                {
                    return nsmgr.LookupNamespace(item);
                }
            }
            // Reached when no registered prefix matches, for example a misspelled "fo".
            return null;
        }

        /// <summary>
        /// A new manager is built on every call, so each prefix lookup pays for building AODL's
        /// full namespace table.
        /// </summary>
        public static XmlNamespaceManager GetNamespaceManager(this XmlDocument xmlDoc)
        {
            // use a standard manager from AODL
            return TextDocumentHelper.NameSpace(xmlDoc.NameTable);
        }

        /// <summary>
        /// Create a new <see cref="XmlNode"/> with a specified name, prefix.
        /// <remarks>
        /// The <see cref="XmlDocument"/> is associated with any document.
        /// </remarks>
        /// <remarks>
        /// The prefix must be registered into the namespacemanager of the document
        /// </remarks>
        /// <param name="name">The name of the new element.</param>
        /// <param name="prefix">The prefix</param>
        /// <returns>The created <see cref="XmlElement"/>.</returns>
        /// </summary>
        public static XmlAttribute CreateAttributeWithPrefix(this XmlDocument xmlDoc, string name, string prefix)
        {
            if (xmlDoc == null)
            {
                throw new NullReferenceException("There is no XmlDocument loaded. Couldn't create Attribue " + name + " with Prefix " + prefix + ". " + typeof(XmlDocument).ToString());
            }
            // Uses the same prefix resolution as CreateNode, so an attribute and the element it is
            // appended to agree on URIs for the same prefix.
            string uri = xmlDoc.GetNamespaceUri(prefix);
            return xmlDoc.CreateAttribute(prefix, name, uri);
        }

        #endregion
    }
}
