/*
 * Checks whether a rich-text string uses only a fixed set of markup tags, each well formed and
 * closed in reverse order of opening. IsBalanced reads from each '<' to the next '>' and keeps
 * open tag names on a stack that closing tags must pop in order. Tags that take a value get
 * further checks, and IsColor validates color and mark values. Text outside tags is not inspected,
 * and the first bad tag ends the scan with false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ThreeChoiceChests
{
    internal static class TooltipFragment
    {
        internal static bool IsBalanced(string text)
        {
            Stack<string> stack = new Stack<string>();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '<')
                {
                    continue;
                }

                // A '<' with no later '>' fails at once, so "a<b" is rejected.
                int close = text.IndexOf('>', i + 1);
                if (close < 0)
                {
                    return false;
                }

                string tag = text.Substring(i + 1, close - i - 1).Trim();
                bool closing = tag.StartsWith("/", StringComparison.Ordinal);
                if (closing)
                {
                    tag = tag.Substring(1);
                }

                // The name ends at the first '=', space or '/', so "color=#fff" gives "color" and
                // "br/" gives "br".
                int separator = tag.IndexOfAny(new[] { '=', ' ', '/' });
                string name = (separator < 0 ? tag : tag.Substring(0, separator)).ToLowerInvariant();
                // An opening br is never pushed, while a closing br falls through and fails the
                // whitelist below.
                if (name == "br" && !closing)
                {
                    i = close;
                    continue;
                }

                if (name != "b" && name != "i" && name != "u" && name != "s" &&
                    name != "color" && name != "size" && name != "style" &&
                    name != "sup" && name != "sub" && name != "mark")
                {
                    return false;
                }

                if (closing)
                {
                    // A closing tag must be bare and match the latest open tag, so "<b><i></b>"
                    // pops "i" and fails.
                    if (!string.Equals(tag, name, StringComparison.OrdinalIgnoreCase) ||
                        stack.Count == 0 || stack.Pop() != name)
                    {
                        return false;
                    }
                }
                else
                {
                    if (name == "color" || name == "mark" || name == "size" || name == "style")
                    {
                        // These four need a name=value form, so "<color>" and "<size 10>" fail.
                        if (separator < 0 || tag[separator] != '=')
                        {
                            return false;
                        }

                        // Surrounding quotes are dropped, so <color="red"> checks red.
                        string value = tag.Substring(separator + 1).Trim().Trim('"', '\'');
                        if (value.Length == 0)
                        {
                            return false;
                        }

                        if ((name == "color" || name == "mark") && !IsColor(value))
                        {
                            return false;
                        }

                        // A trailing percent is allowed, so "150%" parses as 150.
                        if (name == "size" && !float.TryParse(value.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                        {
                            return false;
                        }
                    }
                    else if (!string.Equals(tag, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    // Names are stored lower-cased, so "<B></b>" balances.
                    stack.Push(name);
                }

                i = close;
            }

            // Any tag left open makes the text unbalanced, and an empty string returns true.
            return stack.Count == 0;
        }

        private static bool IsColor(string value)
        {
            // Indexing is safe because IsBalanced rejects empty values before calling.
            if (value[0] == '#')
            {
                // Only six or eight hex digits after '#' pass, so "#ff0000" does and "#fff" does
                // not.
                switch (value.Length - 1)
                {
                    case 6:
                    case 8:
                        for (int i = 1; i < value.Length; i++)
                        {
                            if (!Uri.IsHexDigit(value[i]))
                            {
                                return false;
                            }
                        }

                        return true;
                    default:
                        return false;
                }
            }

            switch (value.ToLowerInvariant())
            {
                case "black":
                case "green":
                case "white":
                case "blue":
                case "orange":
                case "purple":
                case "yellow":
                case "red":
                    return true;
                default:
                    return false;
            }
        }
    }
}
