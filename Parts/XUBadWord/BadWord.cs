/*
 * Masks or detects registered words in text using a per-character lookup table held in static
 * fields. AddWord links each character's Hashtable to the next character's Hashtable, and stores
 * the whole word, mapped to an end flag, in the table of its last character. Replace and Has start
 * at each position and follow links greedily as far as the text allows. They accept the run only
 * if it is stored as a whole word there, shortening it one character at a time until a stored word
 * is found or one character is left. ToBinary and ToJson export the same table.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;

namespace XUBadWord
{
    public class BadWord
    {
        /// <summary>
        /// Value stored under a whole word's string key; matching checks that the value is a
        /// string, not what it contains.
        /// </summary>
        const string FLAG_END = "0";

        /// <summary>
        /// Appended once per masked character, so replaced text keeps its length.
        /// </summary>
        const string FLAG_DIRTY = "*";

        /// <summary>
        /// One table per distinct character, shared by every word containing it: char keys link to
        /// the next character's table, string keys mark complete words. Because tables are shared,
        /// a followed path can join pieces of different words, so a match is confirmed by looking
        /// up the full string.
        /// </summary>
        static Dictionary<char, System.Collections.Hashtable> nodeMap = new Dictionary<char, System.Collections.Hashtable>(3000);

        /// <summary>
        /// Current table during a walk; overwritten by each TryGetValue in Replace and Has.
        /// </summary>
        static System.Collections.Hashtable node = new System.Collections.Hashtable(1000);

        /// <summary>
        /// Reused by every call of Replace and Has: sbMatch holds the characters walked so far,
        /// sbResult the output being built.
        /// </summary>
        static StringBuilder sbMatch = new StringBuilder(1000), sbResult = new StringBuilder(1000);

        public static void AddWord(string word)
        {
            // Null or empty words add nothing.
            if (string.IsNullOrEmpty(word))
            {
                return;
            }
            char c, pc = '\0';
            for (int i = 0; i < word.Length; i++)
            {
                c = word[i];
                if (!nodeMap.ContainsKey(c))
                {
                    nodeMap.Add(c, new System.Collections.Hashtable());
                }
                // The first character has no predecessor to link from.
                if (pc != '\0')
                {
                    nodeMap[pc][c] = nodeMap[c];
                }
                pc = c;
            }
            // For example, "abc" is stored as nodeMap['c']["abc"]; a one-character word lands in
            // its own table under its string form.
            nodeMap[pc][word] = FLAG_END;
        }

        public static string Replace(string content)
        {
            // Returns the input unchanged, including null, when nothing has been added.
            if (string.IsNullOrEmpty(content) || nodeMap.Count == 0)
            {
                return content;
            }
            sbResult.Clear();
            char c;
            char nc;
            int i;
            object o;
            for (int len = content.Length, x = 0; x < len; x++)
            {
                i = x;
                c = content[i];
                // TryGetValue sets node to null when c is absent, so characters that begin no word
                // are copied straight through.
                nodeMap.TryGetValue(c, out node);
                if (node == null)
                {
                    sbResult.Append(c);
                    continue;
                }
                sbMatch.Clear();
                sbMatch.Append(c);
                while (node != null)
                {
                    // Extends while the next character is linked from the current table; at the
                    // last character of content no extension is tried.
                    if (i < len - 1)
                    {
                        nc = content[i + 1];
                        o = node[nc];
                        if (o != null && o is System.Collections.Hashtable)
                        {
                            sbMatch.Append(nc);
                            node = (System.Collections.Hashtable)o;
                            i++;
                            continue;
                        }
                    }
                    // Example with "abc" and "ab" added and content "abx": the walk reaches "ab",
                    // 'x' is unlinked, nodeMap['b']["ab"] holds the flag, so "**" is written and x
                    // becomes 1; the loop then copies 'x'.
                    if (sbMatch.Length > 1)
                    {
                        do
                        {
                            o = node[sbMatch.ToString()];
                            if (o != null && o is string)
                            {
                                for (int z = 0; z < sbMatch.Length; z++)
                                {
                                    sbResult.Append(FLAG_DIRTY);
                                }
                                // x jumps to the last masked character; the for-loop increment
                                // resumes after it.
                                x = i;
                                break;
                            }
                            if (sbMatch.Length <= 1)
                            {
                                sbResult.Append(c);
                                break;
                            }
                            // No word at this length: drop the last character, return to the new
                            // last character's table and step i back, so longer matches win over
                            // shorter ones. With only "abc" added and content "abd", "ab" fails,
                            // shrinks to "a", and 'a' is copied.
                            sbMatch.Remove(sbMatch.Length - 1, 1);
                            c = sbMatch[sbMatch.Length - 1];
                            node = nodeMap[c];
                            i--;
                        } while (true);
                        // Leaves the walk whether a word was masked or one character copied.
                        break;
                    }
                    // Single-character run: masked only if it was added as a one-character word.
                    o = node[sbMatch.ToString()];
                    if (o != null && o is string)
                    {
                        for (int z = 0; z < sbMatch.Length; z++)
                        {
                            sbResult.Append(FLAG_DIRTY);
                        }
                        x = i;
                    }
                    else
                    {
                        sbResult.Append(c);
                    }

                    break;
                }
            }
            return sbResult.ToString();
        }

        /// <summary>
        /// Same walk as Replace without output: true at the first stored word found, false
        /// otherwise, including for null or empty content or an empty table.
        /// </summary>
        public static bool Has(string content)
        {
            if (string.IsNullOrEmpty(content) || nodeMap.Count == 0)
            {
                return false;
            }
            char c;
            char nc;
            int i;
            object o;
            for (int len = content.Length, x = 0; x < len; x++)
            {
                i = x;
                c = content[i];
                nodeMap.TryGetValue(c, out node);
                if (node == null)
                {
                    continue;
                }
                sbMatch.Clear();
                sbMatch.Append(c);
                while (node != null)
                {
                    if (i < len - 1)
                    {
                        nc = content[i + 1];
                        o = node[nc];
                        if (o != null && o is System.Collections.Hashtable)
                        {
                            sbMatch.Append(nc);
                            node = (System.Collections.Hashtable)o;
                            i++;
                            continue;
                        }
                    }
                    if (sbMatch.Length > 1)
                    {
                        do
                        {
                            o = node[sbMatch.ToString()];
                            if (o != null && o is string)
                            {
                                return true;
                            }
                            if (sbMatch.Length <= 1)
                            {
                                break;
                            }
                            sbMatch.Remove(sbMatch.Length - 1, 1);
                            c = sbMatch[sbMatch.Length - 1];
                            node = nodeMap[c];
                            i--;
                        } while (true);
                        break;
                    }
                    o = node[sbMatch.ToString()];
                    if (o != null && o is string)
                    {
                        return true;
                    }
                    break;
                }
            }
            return false;
        }

        public static byte[] ToBinary()
        {
            using (var ms = new MemoryStream())
            {
                // Serializes the whole character table, including the links between tables;
                // nothing in this class reads the bytes back.
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(ms, nodeMap);
                return ms.ToArray();
            }
        }

        public static string ToJson()
        {

            var sb = new StringBuilder();
            sb.AppendLine("{");
            int i = 0;
            foreach (var item in nodeMap)
            {
                // One JSON object per character. Linked tables print as their type name via
                // ToString, and word keys print the end flag.
                sb.AppendLine($"\t\"{item.Key}\":{{");
                int j = 0;
                foreach (object key in item.Value.Keys)
                {
                    // The counter j omits the comma after the last entry; i does the same for the
                    // outer objects.
                    sb.AppendLine($"\t\t\"{key}\":\"{item.Value[key]}\"" + (++j < item.Value.Count ? "," : ""));
                }
                sb.AppendLine("\t}" + (++i < nodeMap.Count ? "," : ""));
            }
            sb.AppendLine("}");
            return sb.ToString();
        }

    }
}
