using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Strafchat
{
    internal sealed partial class VoiceClip
    {
        internal const int Rate = 16000;
        private const int Frame = 320;                           // 20 ms
        internal const float PacketGap = 0.6f;
        internal const float Pause = 0.7f;
        internal const float Longest = 8f;
        private const float Loud = 0.01f;
        private const int FewestLoudFrames = 15;

        private readonly List<float> samples = new List<float>();
        private int loudFrames;
        private int quietFrames;
        private int frameFill;
        private float frameEnergy;
        private float lastPacket;
        internal string Ended;
        internal float Seconds;
        internal float LoudSeconds;                              // the voice, not the count-in or the wind-down
        internal float Peak;
        internal int Packets;

        internal bool Empty => samples.Count == 0;

        internal void Add(byte[] pcm, int bytes, int rate, float now)
        {
            // Even a packet with no samples counts and holds off the packet-gap cut.
            lastPacket = now;
            Packets++;
            int n = Math.Min(bytes, pcm.Length) / 2;
            if (n == 0 || rate <= 0) return;
            // Nine seconds (144000 samples) holds an 8 s clip plus the packet that crosses it.
            // Clear keeps the capacity, so this runs once.
            if (samples.Capacity == 0) samples.Capacity = (int)((Longest + 1) * Rate);
            // Interpolate to the capture rate.
            double step = rate / (double)Rate;
            // Each output advances `step` input samples. 48 kHz gives step 3, and 8 kHz gives 0.5,
            // so each input is used twice.
            for (double at = 0; at < n; at += step)
            {
                int i = (int)at;
                // The last input sample has no successor and is held flat.
                float a = Sample(pcm, i), b = i + 1 < n ? Sample(pcm, i + 1) : a;
                Push(a + (b - a) * (float)(at - i));
            }
        }

        private static float Sample(byte[] pcm, int i) => (short)(pcm[2 * i] | pcm[2 * i + 1] << 8) / 32768f;

        private void Push(float sample)
        {
            samples.Add(sample);
            frameEnergy += sample * sample;
            if (++frameFill < Frame) return;
            // A mean square of 1e-4 is an RMS of 0.01.
            if (frameEnergy / Frame > 1e-4f)                     // -40 dBFS
            {
                loudFrames++;
                quietFrames = 0;
            }
            else quietFrames++;
            frameEnergy = 0;
            frameFill = 0;
        }

        // Returns the finished clip (or null). For a dead speaker the pause never comes,
        // so the clip is cut once PacketGap has passed since the last packet.
        internal float[] Take(float now)
        {
            if (samples.Count == 0) return null;
            bool gone = now - lastPacket >= PacketGap;
            // 0.7 s is 11200 samples, or 35 quiet frames in a row, since a loud frame resets the
            // count. Clips under 1 s are never cut on a pause.
            bool settled = quietFrames * Frame >= Pause * Rate && samples.Count >= Rate;
            bool full = samples.Count >= Longest * Rate;
            if (!gone && !settled && !full) return null;
            // When several hold, the limit wins over the pause, and the pause over stopped
            // packets.
            Ended = full ? "8 s limit" : settled ? "pause" : "packets stopped";
            Seconds = samples.Count / (float)Rate;
            LoudSeconds = loudFrames * Frame / (float)Rate;
            Peak = samples.Max(s => Math.Abs(s));
            // Fewer than 0.3 s of actual voice is a tap of the key, not a word.
            float[] clip = loudFrames >= FewestLoudFrames ? samples.ToArray() : null;
            samples.Clear();
            // A partly filled frame is dropped with the clip, so the next clip's frames start at
            // zero.
            loudFrames = quietFrames = frameFill = 0;
            frameEnergy = 0;
            return clip;
        }

        internal static byte[] Wav(float[] clip)
        {
            using (var memory = new MemoryStream(44 + clip.Length * 2))
            using (var w = new BinaryWriter(memory))
            {
                w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                // This counts the 36 header bytes after this field plus 2 bytes per sample.
                w.Write(36 + clip.Length * 2);
                w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1);                               // PCM
                w.Write((short)1);                               // mono
                w.Write(Rate);
                // 16000 samples of 2 bytes make 32000 bytes a second.
                w.Write(Rate * 2);
                w.Write((short)2);
                w.Write((short)16);
                w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                w.Write(clip.Length * 2);
                // Clamping first keeps the scaled value inside short range.
                foreach (float sample in clip) w.Write((short)Math.Round(Math.Clamp(sample, -1f, 1f) * 32767f));
                w.Flush();
                return memory.ToArray();
            }
        }

        /// <summary>
        /// 5 frames is 0.1 s, below the 15 frames a clip needs to be kept.
        /// </summary>
        internal bool HasSpeech => loudFrames >= 5;

        // A transcript is rejected if its letters cannot be from its own language, or if
        // it is the wrong guess between two languages that can share the same letters.
        private static readonly Dictionary<string, string> Marks = new Dictionary<string, string>
        {
            ["uk"] = "іїєґ",
            ["kk"] = "әғқңөұүһ",
            ["sr"] = "ђјљњћџ",
        };
        private const string RussianOnly = "ыэё";

        internal const string Prompt = "Transcribe the following speech segment in the language spoken into text in that language. Only output the transcription, with no newlines. If there is no clear speech, reply with a single dash. Then add a new line holding only the ISO 639-1 code of the spoken language.";

        private static bool Fits(string heard, ChatText.Evidence evidence, string letters, bool cyrillic)
        {
            if (evidence.PossibleLanguages != null)
                return evidence.PossibleLanguages.Contains(heard)
                    && (!cyrillic || CyrillicFits(heard, letters));
            // Without a candidate list, a Latin-script guess passes on any Latin letter.
            return heard == evidence.Language || Scripts.Latin(heard) && Scripts.Has(letters, Script.Latin);
        }

        private static bool CyrillicFits(string heard, string letters)
        {
            if ((heard == "uk" || heard == "bg" || heard == "sr") && letters.IndexOfAny(RussianOnly.ToCharArray()) >= 0)
                return false;
            string marks;
            // Under 12 letters a text may lack every mark, so it passes. Languages without a mark
            // list pass too.
            return !Marks.TryGetValue(heard, out marks) || letters.Length < 12
                || letters.IndexOfAny(marks.ToCharArray()) >= 0;
        }

        private static readonly Regex Spaces = new Regex(@"\s+");

        // A model that hears hiss says the same words over and over, which no sender said.
        // A phrase of up to twelve words said three times in a row at the end is cut back to once.
        internal static string Unloop(string reply)
        {
            if (string.IsNullOrWhiteSpace(reply)) return null;
            string[] words = Spaces.Split(reply.Trim());
            int count = words.Length - 1;                          // the tag is not speech
            string[] letters = words.Select(TranslationCheck.Letters).ToArray();
            // Short phrases are tried first, and a phrase needs room for three copies among the
            // words before the tag.
            for (int size = 1; size <= 12 && size * 3 <= count; size++)
            {
                // Walk back over trailing copies of the phrase of `size` words.
                int start = count;
                // Each step back keeps a word equal to the one `size` places earlier, compared by
                // TranslationCheck.Letters. For "go go go go en", count is 4 and size 1 walks
                // start from 4 to 1.
                while (start - size - 1 >= 0 && letters[start - 1] == letters[start - 1 - size])
                    start--;
                // Two spans of `size` past start means three copies in all. The words before start
                // keep one copy and leave out the tag.
                if (count - start >= size * 2)
                    return string.Join(" ", words, 0, start).TrimEnd(',', ' ');
            }
            return null;
        }

        // A model that cannot make out the speech answers about audio rather than with a
        // transcript, and the answer says so.
        private static readonly string[] AboutAudio = { "audio", "transcrib", "speech" };
        private static readonly string[] Declines = { "sorry", "cannot", "can't", "unable", "not able", "provide", "access", "please", "no speech", "no audio", "not clear", "no clear" };

        /// <summary>
        /// Both lists must match, so a transcript that only says "please" or "speech" is kept.
        /// </summary>
        private static bool Refusal(string text) =>
            AboutAudio.Any(word => text.Contains(word, StringComparison.OrdinalIgnoreCase))
            && Declines.Any(word => text.Contains(word, StringComparison.OrdinalIgnoreCase));

        private static readonly Regex Code = new Regex(@"^[a-z]{2,3}$");

        // Either a punctuation mark and a space, or none where the script has none.
        private static readonly Regex TrailingCode = new Regex(@"(?:(?<=[.!?])\s+|(?<=[。！？])\s*)([a-z]{2})$");

        internal static string Transcript(string reply) => Transcript(reply, out _);

        // A three-letter code is turned into its two-letter form; an unknown language gives null.
        internal static string TwoLetter(string code)
        {
            // An unmatched three-letter code is kept and checked by Languages.Known as it is.
            if (code.Length == 3)
                code = CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                    .FirstOrDefault(culture => culture.ThreeLetterISOLanguageName == code)?.TwoLetterISOLanguageName ?? code;
            return Languages.Known(code) ? code : null;
        }
    }
}
