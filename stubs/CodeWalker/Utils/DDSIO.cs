// Stand-in for the CodeWalker library (DDSIO): not the real library, written from the calls that Belvonia Tools makes.
using System;
using System.Collections.Generic;
using SharpDX;
using CodeWalker.GameFiles;

namespace CodeWalker.Utils
{
    public static class DDSIO
    {
        public static byte[] GetDDSFile(Texture texture) => throw new NotImplementedException();
        public static Texture GetTexture(byte[] ddsfile) => throw new NotImplementedException();
    }
}
