/*
 * Stand-in for the renderer's native NDI sprite entry points (NdiSprite.dll), imported by the main
 * window with `using static NestDrop.Nest`. The renderer is a host and is not rebuilt: layers
 * get ids and are released, but no texture is shared and no frame is copied to a GPU.
 */
using System;
using System.Collections.Generic;

namespace NestDrop
{
    public static class Nest
    {
        private static readonly SortedSet<uint> Layers = new SortedSet<uint>();

        public static void NdiSprite_Init() { }

        public static void NdiSprite_Destroy()
        {
            lock (Layers) Layers.Clear();
        }

        /// <summary>Opens a layer with the lowest free id; 0 on success. No shared texture.</summary>
        public static long NdiSprite_New(out UInt32 Id, UInt32 uTexWidth, UInt32 uTexHeight, UInt64 ulFormat, ref IntPtr SharedTexture)
        {
            lock (Layers)
            {
                Id = 0;
                while (Layers.Contains(Id)) Id++;
                Layers.Add(Id);
            }
            SharedTexture = IntPtr.Zero;
            return 0;
        }

        public static IntPtr NdiSprite_SetSize(UInt32 Id, UInt32 uTexWidth, UInt32 uTexHeight, UInt64 ulFormat) => IntPtr.Zero;

        public static void NdiSprite_GPU_CopyNDIBuffer(UInt32 Id) { }

        /// <summary>Bytes taken from the frame buffer; with no GPU texture, none.</summary>
        public static int NdiSprite_CPU_CopyNDIBuffer(UInt32 Id, IntPtr pInput, UInt32 RowPitch, UInt64 BufferSize) => 0;

        public static void NdiSprite_ReleaseNDILayer(UInt32 Id)
        {
            lock (Layers) Layers.Remove(Id);
        }
    }
}
