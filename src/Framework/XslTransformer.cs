/*
 * Compiles the stylesheet on every call and writes the document's transform to the output path,
 * creating that path's folder first.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace SelnoRa.Framework
{
    public static class XslTransformer
    {
        /// <summary>Transforms the document with the stylesheet into the output file.</summary>
        public static void Transform(XmlDocument doc, string xslPath, ref string outputPath)
        {
            var xslt = new XslCompiledTransform();
            xslt.Load(xslPath);
            // Resolving the full path first means a bare file name still yields its directory,
            // since GetDirectoryName alone would give an empty string.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath)));
            using (XmlWriter writer = XmlWriter.Create(outputPath, xslt.OutputSettings))
            {
                xslt.Transform(doc, writer);
            }
        }
    }
}
