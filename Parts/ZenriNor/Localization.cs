/*
 * Replaces dictionary words in text with their translations, preferring the longest match. AddWord
 * builds a graph in the static nodeMap. Each character owns one Hashtable, shared by every word
 * that uses it, and that table holds char keys linking to the tables of following characters. The
 * table of a word's last character also holds the whole word as a string key mapped to its
 * translation. Translate follows those links from each position, shortens the match until a stored
 * word is found, and copies unmatched characters through.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;

namespace ZenriNor
{
    public class Localization
    {
        /// <summary>
        /// Tables exist per character, not per prefix, so links can spell paths that no added word
        /// has; only the final string-key lookup decides a match.
        /// </summary>
        static Dictionary<char, Hashtable> nodeMap = new Dictionary<char, Hashtable>(3000);

        /// <summary>
        /// Cursor reused by Translate; it aliases whichever nodeMap table was last visited.
        /// </summary>
        private static Hashtable node = new Hashtable(1000);

        private static StringBuilder sbMatch = new StringBuilder(1000);

        private static StringBuilder sbResult = new StringBuilder(1000);

        public static void Clear()
        {
            nodeMap?.Clear();
            node?.Clear();
            sbMatch?.Clear();
            sbResult?.Clear();
        }

        public static void AddWord(string word, string translate)
        {
            if (string.IsNullOrEmpty(word) || string.IsNullOrEmpty(translate))
                return;

            // '\0' means no previous character yet, so a NUL inside a word gets no link to the
            // character after it.
            char lastChar = '\0';
            foreach (var wChar in word)
            {
                if (nodeMap.ContainsKey(wChar) == false)
                {
                    nodeMap.Add(wChar, new Hashtable());
                }

                if (lastChar != '\0')
                {
                    // For example, adding "ab" sets nodeMap['a']['b'] to the same table as
                    // nodeMap['b'].
                    nodeMap[lastChar][wChar] = nodeMap[wChar];
                }

                lastChar = wChar;
            }

            // Keying by the whole word lets words ending in the same character coexist, and adding
            // a word again overwrites its translation.
            nodeMap[lastChar][word] = translate;
        }

        public static string Translate(string content)
        {
            //没有词库或者空内容，直接返回原内容。
            if (string.IsNullOrEmpty(content) || nodeMap.Count == 0)
                return content;

            // Backslashes, quotes, CR, LF and tab become two-character escapes before matching, so
            // stored words must use the same escaped form to match them.
            content = EscapeAtSign(content);

            sbResult.Clear();
            int i, len = content.Length;
            for (int index = 0; index < len; index++)
            {
                i = index;
                char lastChar = content[i];

                // TryGetValue sets node to null when the character appears in no added word.
                nodeMap.TryGetValue(lastChar, out node);

                //字库里和该字相关的children为空，则直接将其保留。
                if (node == null)
                {
                    sbResult.Append(lastChar);
                }
                else
                {
                    sbMatch.Clear();
                    sbMatch.Append(lastChar);

                    while (node != null)
                    {
                        //向下一个字查找
                        if (i < (len - 1))
                        {
                            char nextChar = content[i + 1];
                            // A missing key yields null, and string keys hold translations, so
                            // only Hashtable values count as links.
                            object nextNode = node[nextChar];
                            if (nextNode != null && nextNode is Hashtable)
                            {
                                sbMatch.Append(nextChar);
                                node = nextNode as Hashtable;
                                i++;
                                continue;
                            }
                        }

                        //向下一个字无法查找，则开始反向查找最大长度的词库。
                        if (sbMatch.Length > 1)
                        {
                            while (true)
                            {
                                string word = sbMatch.ToString();

                                object translate = node[word];
                                if (translate != null && translate is string)
                                {
                                    sbResult.Append(translate);
                                    // Setting index to the match's last position makes the for
                                    // loop resume just after the matched word.
                                    index = i;
                                    break;
                                }

                                if (sbMatch.Length > 1)
                                {
                                    //翻译失败，去掉词库中的最后一个字重新尝试
                                    sbMatch.Remove(sbMatch.Length - 1, 1);

                                    //回退i的查找下标
                                    lastChar = sbMatch[sbMatch.Length - 1];
                                    // With only "abc" added, input "abd" tries "ab" and then "a",
                                    // copies 'a', and the next pass starts at 'b'.
                                    node = nodeMap[lastChar];
                                    i--;
                                    continue;
                                }
                                else
                                {
                                    // Index stays unchanged, so only the first character is copied
                                    // and the next pass starts at the character after it.
                                    sbResult.Append(lastChar);
                                    break;
                                }
                            }
                            break;
                        }
                        else
                        {
                            //node必定不为null
                            string word = sbMatch.ToString();
                            object translate = node[word];
                            if (translate != null && translate is string)
                            {
                                sbResult.Append(translate);
                                index = i;
                            }
                            else
                            {
                                sbResult.Append(lastChar);
                            }
                            break;
                        }
                    }
                }
            }

            // Translations are unescaped too, so a backslash followed by n inside a translation
            // becomes a newline.
            return UnescapeAtSign(sbResult.ToString());
        }

        public static string EscapeAtSign(string unescapedStr) => unescapedStr.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        /// <summary>
        /// Each backslash pair turns back into its source character: r, n and t become CR, LF and
        /// tab, and a quote or backslash stands for itself.
        /// </summary>
        public static string UnescapeAtSign(string escapedStr) => Regex.Replace(escapedStr, @"\\([\\""rnt])", m => m.Value[1] == 'r' ? "\r" : m.Value[1] == 'n' ? "\n" : m.Value[1] == 't' ? "\t" : m.Groups[1].Value);

        public static byte[] ToBinary()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryFormatter bf = new BinaryFormatter();
                // BinaryFormatter keeps object identity, so shared tables and cycles, such as
                // those from adding "aba", are stored as one graph.
                bf.Serialize(stream, nodeMap);
                return stream.ToArray();
            }
        }

        public static string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("{");
            int i = 0;
            foreach (KeyValuePair<char, Hashtable> item in nodeMap)
            {
                sb.AppendLine(string.Format("\t\"{0}\":{{", item.Key));
                int j = 0;
                foreach (var key in item.Value.Keys)
                {
                    // Each key and value is written through its ToString, with a comma after every
                    // entry but the last.
                    sb.AppendLine(string.Format("\t\t\"{0}\":\"{1}\"", key, item.Value[key]) + (++j < item.Value.Count ? "," : ""));
                }
                sb.AppendLine("\t}" + (++i < nodeMap.Count ? "," : ""));
            }
            sb.AppendLine("}");
            return sb.ToString();
        }
    }
}
