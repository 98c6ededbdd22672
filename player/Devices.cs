// The player's virtual keyboard and gamepads: typed commands become device state, held for some frames.
namespace TorrinexPlayer
{
    sealed class VirtualDevices
    {
        int holdFrames;
        public bool Busy => holdFrames > 0;
        public void Add() { }
        public void BeforeFrame() { }
        public void AfterFrame() { if (holdFrames > 0) holdFrames--; }
        public void Key(string name, int frames) { holdFrames = frames; }
        public void Pad(string button, int frames, int pad) { holdFrames = frames; }
        public void Stick(string stick, float x, float y, int frames, int pad) { holdFrames = frames; }
        public void Type(string text) { }
    }
}
