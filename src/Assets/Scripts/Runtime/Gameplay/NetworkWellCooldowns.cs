/*
 * Packs 32 cooldown slots into eight 32-bit words, four byte-sized slots per word, each byte
 * counting quarter seconds from 0 to 63.75 s; Get and Set share the same word and shift mapping.
 */
namespace Torrinex
{
    public struct NetworkWellCooldowns
    {
        public uint B0;
        public uint B1;
        public uint B2;
        public uint B3;
        public uint B4;
        public uint B5;
        public uint B6;
        public uint B7;

        private uint Word(int word)
        {
            switch (word)
            {
                case 0: return B0;
                case 1: return B1;
                case 2: return B2;
                case 3: return B3;
                case 4: return B4;
                case 5: return B5;
                case 6: return B6;
                default: return B7;
            }
        }

        public float Get(int index)
        {
            // An out-of-range index reads as no cooldown.
            if (index < 0 || index >= 32) return 0f;
            // Slot 6 is word 1, shift 16, so a byte of 10 in B1 reads as 2.5 s.
            uint packed = (Word(index / 4) >> (index % 4 * 8)) & 255u;
            return packed * 0.25f;
        }

        public void Set(int index, float seconds)
        {
            if (index < 0 || index >= 32) return;

            int shift = index % 4 * 8;
            // NaN or infinity stores zero.
            float quarters = float.IsFinite(seconds) ? seconds * 4f : 0f;
            // Rounds up and saturates: 1.1 s is 4.4 quarters, ceiling 5, read back as 1.25 s; 100
            // s clamps to 255.
            uint value = (uint)UnityEngine.Mathf.Clamp(UnityEngine.Mathf.CeilToInt(quarters), 0, 255);
            // Clears only this slot's byte before ORing in the new value, so the word's other
            // three slots stay unchanged.
            uint word = (Word(index / 4) & ~(255u << shift)) | (value << shift);

            switch (index / 4)
            {
                case 0: B0 = word; break;
                case 1: B1 = word; break;
                case 2: B2 = word; break;
                case 3: B3 = word; break;
                case 4: B4 = word; break;
                case 5: B5 = word; break;
                case 6: B6 = word; break;
                default: B7 = word; break;
            }
        }
    }
}
