/*
 * An XmlUrlResolver whose two overrides only call the base implementation, so URI resolution and
 * entity fetching behave exactly as in XmlUrlResolver.
 */
using System;
using System.Xml;

namespace Zenmevo.ValdeRix.Services.Schemas
{
    internal class XUrlResolver : XmlUrlResolver
    {
        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            return base.GetEntity(absoluteUri, role, ofObjectToReturn);
        }

        public override Uri ResolveUri(Uri baseUri, string relativeUri)
        {
            return base.ResolveUri(baseUri, relativeUri);
        }
    }
}
