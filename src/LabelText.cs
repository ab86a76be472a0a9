/*
 * Immutable pair of Chinese and English label text; For returns the English text only for
 * LabelLanguage.English, and the Chinese text for every other value.
 */
using RoR2;

namespace RoR2LatencyMod
{
    public readonly struct LabelText
    {
        public LabelText(string zh, string en)
        {
            Zh = zh;
            En = en;
        }

        public string Zh { get; }
        public string En { get; }

        public string For(LabelLanguage language)
        {
            return language == LabelLanguage.English ? En : Zh;
        }
    }
}
