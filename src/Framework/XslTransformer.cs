using System;
using System.Xml;

namespace SelnoRa.Framework
{
    public static class XslTransformer
    {
        public static void Transform(XmlDocument doc, string xslPath, ref string outputPath) { throw new NotImplementedException(); }
    }
}
