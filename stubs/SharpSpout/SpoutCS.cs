/*
 * Stand-in for the Spout receiver library (namespace SharpSpout), which no registry serves. Spout
 * is a host texture-sharing runtime and is not rebuilt: the receiver finds no sender, so no
 * texture handle or surface is ever handed out.
 */
using System;

namespace SharpSpout
{
    public class SpoutCS : IDisposable
    {
        /// <summary>Connects to the sender's shared texture; there is none, so false.</summary>
        public bool SetDX9TextureHandle(out IntPtr textureHandle, int width, int height)
        {
            textureHandle = IntPtr.Zero;
            return false;
        }

        public void GetDX9Surface(out IntPtr surface)
        {
            surface = IntPtr.Zero;
        }

        public void ReleaseReceiver() { }

        public void Dispose() { }
    }
}
