// Stand-in for the CodeWalker library (Meta): not the real library, written from the calls that Belvonia Tools makes.
using System;
using System.Collections.Generic;
using SharpDX;

namespace CodeWalker.GameFiles
{
    public static class XmlYft
    {
        public static YftFile GetYft(string xml, string inputFolder) => throw new NotImplementedException();
    }

    public static class YftXml
    {
        public static string GetXml(YftFile yft, string outputFolder) => throw new NotImplementedException();
    }

    public static class XmlMeta
    {
        public static byte[] GetData(System.Xml.XmlDocument doc, MetaFormat format, string inputFolder) => throw new NotImplementedException();
        public static byte[] GetYddData(System.Xml.XmlDocument doc, string inputFolder) => throw new NotImplementedException();
    }

    public enum MetaFormat
    {
        RSC,
    }

    public enum MetaName : uint
    {

    }

    public struct MetaHash
    {
        public static implicit operator MetaHash(uint h) => throw new NotImplementedException();
        public static explicit operator uint(MetaHash h) => throw new NotImplementedException();
    }

    public static class JenkHash
    {
        public static uint GenHash(string text) => throw new NotImplementedException();
    }

    public static class JenkIndex
    {
        public static void Ensure(string text) => throw new NotImplementedException();
        public static string TryGetString(uint hash) => throw new NotImplementedException();
    }
}
