namespace MixShot
{
    // A hotkey the user can pick: its label and the RegisterHotKey modifier bits and virtual key.
    internal sealed class HotkeyOption
    {
        public readonly string Name;
        public readonly uint Mod;
        public readonly uint Vk;

        public HotkeyOption(string name, uint mod, uint vk)
        {
            Name = name; Mod = mod; Vk = vk;
        }
    }
}
