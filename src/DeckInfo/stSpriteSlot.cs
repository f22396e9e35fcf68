/*
 * Holds one sprite slot: button, type, overlay and protection flags, timestamp.
 */
using System;

namespace DeckInfo
{
    public struct stSpriteSlot
    {
        public MilkDropUI.PresetButton Button;
        public int Type;
        public bool IsOverlay;
        public bool IsProtected;
        public long TimeStamp;
    }
}
