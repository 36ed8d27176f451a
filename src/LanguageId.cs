/*
 * Loads the language model once from an embedded resource and names the most likely known language
 * of a text. The constructor reads the file strictly in order and rejects anything but a
 * supervised unigram model with hierarchical softmax, then rebuilds the label tree from the label
 * counts. Best averages quantized rows for the text's words and n-grams in Hidden, AddNgrams and
 * AddRow. Walk then gives every label a probability, and Best keeps only the labels that
 * Languages.Known accepts. Fields are written only during construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Strafchat
{
    /// <summary>lid.176.ftz: the quantized supervised fastText language model behind [Auto]. It reads the
    /// word and character n-gram tables, the product-quantized input matrix, and the output matrix, and
    /// scores text through the hierarchical softmax tree, which reports every language's probability at once.</summary>
    internal sealed class LanguageId
    {
        /// <summary>
        /// Codes are single bytes, so each subvector chooses among 256 centroids.
        /// </summary>
        private const int Magic = 793712314, Version = 12, HierarchicalSoftmax = 1, Supervised = 3, Centroids = 256;
        private const string LabelPrefix = "__label__", EndOfLine = "</s>";
        private static readonly char[] Spaces = { ' ', '\n', '\r', '\t', '\v', '\f', '\0' };

        /// <summary>Loaded once, on first use, and shared.</summary>
        private static readonly Lazy<LanguageId> Shared = new Lazy<LanguageId>(() => Load("lid.176.ftz"));
        internal static LanguageId Model { get { return Shared.Value; } }
        /// <summary>
        /// Maps each dictionary word to its row; label entries go to languages instead.
        /// </summary>
        private readonly Dictionary<string, int> words = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a hashed bucket number to its slot among the rows after the words; an n-gram whose
        /// bucket is absent adds nothing.
        /// </summary>
        private readonly Dictionary<int, int> keptBuckets = new Dictionary<int, int>();
        private readonly int dim, minn, maxn, bucket, wordCount;
        private readonly string[] languages;
        private readonly bool[] known;
        private readonly byte[] codes, normCodes;
        private readonly float[] centroids, normCentroids, output;
        private readonly int subvectors, subDim, lastSubDim;
        private readonly int[] left, right;

        private LanguageId(BinaryReader reader)
        {
            if (reader.ReadInt32() != Magic || reader.ReadInt32() != Version) throw Unexpected();
            dim = reader.ReadInt32(); reader.ReadInt32(); reader.ReadInt32(); reader.ReadInt32(); reader.ReadInt32();
            int wordNgrams = reader.ReadInt32(), loss = reader.ReadInt32(), model = reader.ReadInt32();
            bucket = reader.ReadInt32(); minn = reader.ReadInt32(); maxn = reader.ReadInt32();
            reader.ReadInt32(); reader.ReadDouble();
            if (wordNgrams != 1 || loss != HierarchicalSoftmax || model != Supervised) throw Unexpected();

            // The first wordCount entries are words and the rest are labels.
            int entries = reader.ReadInt32(); wordCount = reader.ReadInt32();
            int labels = reader.ReadInt32(); reader.ReadInt64(); long keptCount = reader.ReadInt64();
            languages = new string[labels]; known = new bool[labels]; long[] counts = new long[labels];
            var word = new List<byte>(32);
            for (int at = 0; at < entries; at++)
            {
                word.Clear();
                // Each entry is a zero-terminated UTF-8 string.
                for (byte b = reader.ReadByte(); b != 0; b = reader.ReadByte()) word.Add(b);
                string text = Encoding.UTF8.GetString(word.ToArray());
                long count = reader.ReadInt64(); reader.ReadByte();
                if (at < wordCount) { words[text] = at; continue; }
                // Strips the prefix, so "__label__en" becomes "en".
                string code = text.Substring(LabelPrefix.Length);
                // Best ignores labels whose known flag is false.
                languages[at - wordCount] = code; known[at - wordCount] = Languages.Known(code);
                counts[at - wordCount] = count;
            }
            for (long at = 0; at < keptCount; at++) keptBuckets[reader.ReadInt32()] = reader.ReadInt32();

            if (!reader.ReadBoolean() || !reader.ReadBoolean()) throw Unexpected();
            long normRows = reader.ReadInt64();
            if (reader.ReadInt64() != dim) throw Unexpected();
            // One byte per row per subvector, indexed as row * subvectors + q in AddRow.
            codes = reader.ReadBytes(reader.ReadInt32());
            if (reader.ReadInt32() != dim) throw Unexpected();
            subvectors = reader.ReadInt32(); subDim = reader.ReadInt32(); lastSubDim = reader.ReadInt32();
            // Per subvector there are 256 centroids of subDim floats, or lastSubDim floats for the
            // last one.
            centroids = Floats(reader, dim * Centroids);
            normCodes = reader.ReadBytes((int)normRows);
            if (reader.ReadInt32() != 1) throw Unexpected();
            reader.ReadInt32(); reader.ReadInt32(); reader.ReadInt32(); // subvectors, subDim, lastSubDim
            normCentroids = Floats(reader, Centroids);
            // A set flag is rejected, because the output matrix is read as plain floats.
            if (reader.ReadBoolean()) throw Unexpected();
            long outputRows = reader.ReadInt64();
            if (reader.ReadInt64() != dim) throw Unexpected();
            // One row per inner tree node; Walk reads node (node - labels) at offset (node -
            // labels) * dim.
            output = Floats(reader, (int)(outputRows * dim));

            // The Huffman tree built from the label counts.
            left = new int[2 * labels - 1]; right = new int[2 * labels - 1]; long[] weight = new long[2 * labels - 1];
            // Leaves keep their label counts. Inner nodes start at a huge weight, so none is
            // chosen before it has been built.
            for (int at = 0; at < weight.Length; at++) { left[at] = right[at] = -1; weight[at] = at < labels ? counts[at] : 1000000000000000L; }
            if (labels > 1)
            {
                // Leaves are taken from the end toward index 0 and built nodes in creation order.
                // This merges the lightest first when counts fall with index.
                int leaf = labels - 1, parent = labels;
                for (int node = labels; node < weight.Length; node++)
                {
                    // Ties go to the built node. For counts [5,3,2], node 3 joins leaves 2 and 1
                    // (weight 5), and root 4 joins node 3 and leaf 0 (weight 10).
                    int first = leaf >= 0 && weight[leaf] < weight[parent] ? leaf-- : parent++;
                    int second = leaf >= 0 && weight[leaf] < weight[parent] ? leaf-- : parent++;
                    left[node] = first; right[node] = second; weight[node] = weight[first] + weight[second];
                }
            }
        }

        /// <summary>Reads the model from the assembly's embedded resource of that name.</summary>
        private static LanguageId Load(string name)
        {
            using (Stream stream = typeof(LanguageId).Assembly.GetManifestResourceStream(name)
                ?? throw new InvalidDataException("Missing language resource: " + name))
            using (var reader = new BinaryReader(stream))
                return new LanguageId(reader);
        }

        private static InvalidDataException Unexpected()
        { return new InvalidDataException("lid.176.ftz is not the expected fastText language model."); }

        private static float[] Floats(BinaryReader reader, int count)
        {
            var values = new float[count];
            // Copies four raw bytes into each float.
            Buffer.BlockCopy(reader.ReadBytes(count * 4), 0, values, 0, count * 4);
            return values;
        }

        /// <summary>The most probable known language for the text, and its share of the probability
        /// of all known languages.</summary>
        internal string Best(string text, out float share)
        {
            share = 0;
            float[] hidden = Hidden(text);
            if (hidden == null) return null;
            var probability = new float[languages.Length];
            // The root is the last node built, index 2 * labels - 2.
            Walk(left.Length - 1, 0, hidden, probability);
            int best = -1; float sum = 0;
            for (int at = 0; at < probability.Length; at++)
                if (known[at])
                {
                    sum += probability[at];
                    if (best < 0 || probability[at] > probability[best]) best = at;
                }
            if (best < 0 || sum <= 0) return null;
            // If known probabilities are 0.6 and 0.2 and an unknown label holds 0.2, share is 0.6
            // / 0.8 = 0.75.
            share = probability[best] / sum;
            return languages[best];
        }

        /// <summary>The hidden state the model scores: the text's words and character n-grams, averaged.</summary>
        private float[] Hidden(string text)
        {
            var rows = new List<int>();
            foreach (string token in text.Split(Spaces, StringSplitOptions.RemoveEmptyEntries))
            {
                // Tokens that look like labels are skipped.
                if (token.StartsWith(LabelPrefix, StringComparison.Ordinal)) continue;
                int id;
                if (words.TryGetValue(token, out id)) rows.Add(id);
                // Character n-grams are added whether or not the word is in the dictionary; "hi"
                // is wrapped as "<hi>".
                if (token != EndOfLine) AddNgrams(Encoding.UTF8.GetBytes('<' + token + '>'), rows);
            }
            // Null only for text that is empty or all separators. Other text without a single hit
            // still gets the end-of-line row below.
            if (rows.Count == 0 && text.Trim(Spaces).Length == 0) return null;
            rows.Add(words[EndOfLine]);
            var hidden = new float[dim];
            foreach (int row in rows) AddRow(hidden, row);
            // Averages over every added row, counting duplicates.
            for (int at = 0; at < dim; at++) hidden[at] /= rows.Count;
            return hidden;
        }

        private void AddNgrams(byte[] word, List<int> rows)
        {
            for (int start = 0; start < word.Length; start++)
            {
                // Skipping UTF-8 continuation bytes makes every n-gram start on a character
                // boundary.
                if (Continuation(word[start])) continue;
                int end = start;
                // length counts characters, not bytes. From '<' in "<hi>" this yields "<", "<h",
                // "<hi" and "<hi>", up to maxn, and only those of at least minn are looked up.
                for (int length = 1; end < word.Length && length <= maxn; length++)
                {
                    end++;
                    while (end < word.Length && Continuation(word[end])) end++;
                    int slot;
                    if (length >= minn && keptBuckets.TryGetValue((int)(Hash(word, start, end) % (uint)bucket), out slot))
                        rows.Add(wordCount + slot);
                }
            }
        }

        private static bool Continuation(byte b) { return (b & 0xC0) == 0x80; }

        /// <summary>
        /// 32-bit FNV-1a. Each byte goes through sbyte first, so 0xC3 is XORed in as 0xFFFFFFC3.
        /// </summary>
        private static uint Hash(byte[] bytes, int start, int end)
        {
            uint h = 2166136261;
            for (int at = start; at < end; at++) { h ^= unchecked((uint)(sbyte)bytes[at]); h *= 16777619u; }
            return h;
        }

        /// <summary>Adds matrix row into hidden as the model recorded it: the centroids its codes select,
        /// scaled by the row's quantized norm.</summary>
        private void AddRow(float[] hidden, int row)
        {
            float norm = normCentroids[normCodes[row]];
            for (int q = 0; q < subvectors; q++)
            {
                bool last = q == subvectors - 1;
                int code = codes[row * subvectors + q];
                int size = last ? lastSubDim : subDim;
                // With subDim 2, q 1 and code 5, a non-last subvector starts at (256 + 5) * 2 =
                // 522.
                int start = last ? q * Centroids * subDim + code * lastSubDim : (q * Centroids + code) * subDim;
                for (int at = 0; at < size; at++) hidden[q * subDim + at] += norm * centroids[start + at];
            }
        }

        /// <summary>Expands the tree: natural-log probability mass is added down each path and read at every leaf.</summary>
        private void Walk(int node, float logProbability, float[] hidden, float[] probability)
        {
            // Leaf indexes equal label indexes, so a leaf stores its path probability directly.
            if (left[node] < 0) { probability[node] = (float)Math.Exp(logProbability); return; }
            int offset = (node - languages.Length) * dim;
            float score = 0;
            for (int at = 0; at < dim; at++) score += output[offset + at] * hidden[at];
            // The sigmoid of the node score sends 1 - p of the probability left and p right.
            float positive = 1 / (1 + (float)Math.Exp(-score));
            Walk(left[node], logProbability + Log(1 - positive), hidden, probability);
            Walk(right[node], logProbability + Log(positive), hidden, probability);
        }

        /// <summary>
        /// The 1e-5 keeps the logarithm finite when the sigmoid saturates to 0.
        /// </summary>
        private static float Log(float x) { return (float)Math.Log(x + 1e-5); }
    }
}
