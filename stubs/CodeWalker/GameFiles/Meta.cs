// Stand-in for the CodeWalker library (Meta): not the real library, written from the calls that Belvonia Tools makes.
//
// Fragment XML in and out, and XML turned into RSC7 files, all through ResourceXml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using SharpDX;

namespace CodeWalker.GameFiles
{
    public static class XmlYft
    {
        /// <summary>
        /// Builds a fragment from its XML; textures the XML names by file are read from
        /// inputFolder (a missing one is skipped).
        /// </summary>
        public static YftFile GetYft(string xml, string inputFolder)
        {
            var root = XDocument.Parse(xml).Root ?? throw new InvalidDataException("The XML has no root element.");
            if (root.Name.LocalName != "Fragment") throw new InvalidDataException("The XML holds a " + root.Name.LocalName + ", not a Fragment.");
            var folder = string.IsNullOrEmpty(inputFolder) ? "" : inputFolder;
            return new YftFile { Fragment = new ResourceXml(folder).ReadFragment(root) };
        }
    }

    public static class YftXml
    {
        /// <summary>The fragment as XML; its embedded textures are written to outputFolder as .dds.</summary>
        public static string GetXml(YftFile yft, string outputFolder)
        {
            if (yft?.Fragment == null) return "";
            if (!string.IsNullOrEmpty(outputFolder)) Directory.CreateDirectory(outputFolder);
            var root = new ResourceXml(outputFolder ?? "").Fragment(yft.Fragment);
            return new XDocument(new XDeclaration("1.0", "UTF-8", null), root).Declaration + "\n" + root;
        }
    }

    public static class XmlMeta
    {
        /// <summary>
        /// XML to a resource file. The stand-in keeps the document itself as the payload of an RSC7
        /// file (version 2 for RSC metas).
        /// </summary>
        public static byte[] GetData(System.Xml.XmlDocument doc, MetaFormat format, string inputFolder)
        {
            if (doc?.DocumentElement == null) return null;
            if (format != MetaFormat.RSC) throw new NotSupportedException("Only RSC metas are written.");
            var root = XElement.Parse(doc.DocumentElement.OuterXml);
            return Rsc7.Write(Rsc7.YmtVersion, root, 0);
        }

        /// <summary>A &lt;DrawableDictionary&gt; XML document to .ydd bytes.</summary>
        public static byte[] GetYddData(System.Xml.XmlDocument doc, string inputFolder)
        {
            if (doc?.DocumentElement == null) return null;
            var root = XElement.Parse(doc.DocumentElement.OuterXml);
            if (root.Name.LocalName != "DrawableDictionary") return null;
            var ydd = new YddFile { Drawables = ResourceXml.ReadDrawableDictionary(root, inputFolder ?? "") };
            return ydd.Save();
        }
    }

    public enum MetaFormat
    {
        RSC,
    }
}
