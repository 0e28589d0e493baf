using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvomex.ModManager.Services.Catalog
{
    /// <summary>A parsed When condition of a conflict rule: a name, or not/and/or over other nodes.</summary>
    public sealed class ExprNode
    {
        internal string Op;
        internal string Name;
        internal ExprNode Left;
        internal ExprNode Right;
    }

    /// <summary>
    /// The When language of the Conflicts rules. A name (mod Id, group PersistId or category NameKey) is true when
    /// it is in the ticked set. Operators, loosest first: or (|, ||), and (&amp;, &amp;&amp;), not (!), with parentheses.
    /// </summary>
    public static class Expression
    {
        public static ExprNode Parse(string when)
        {
            var tokens = Tokenize(when ?? string.Empty);
            int position = 0;
            ExprNode node = ParseOr(tokens, ref position);
            if (position < tokens.Count)
                throw new FormatException("Unexpected '" + tokens[position] + "' in: " + when);
            return node;
        }

        public static bool Eval(ExprNode node, HashSet<string> ticked)
        {
            switch (node.Op)
            {
                case "not": return !Eval(node.Left, ticked);
                case "and": return Eval(node.Left, ticked) && Eval(node.Right, ticked);
                case "or": return Eval(node.Left, ticked) || Eval(node.Right, ticked);
                default: return ticked.Contains(node.Name);
            }
        }

        /// <summary>Every name the condition mentions, once, in the order written.</summary>
        public static IEnumerable<string> Identifiers(ExprNode node)
        {
            var names = new List<string>();
            Collect(node, names);
            return names.Distinct(StringComparer.OrdinalIgnoreCase);
        }

        private static void Collect(ExprNode node, List<string> names)
        {
            if (node == null) return;
            if (node.Op == "id") names.Add(node.Name);
            Collect(node.Left, names);
            Collect(node.Right, names);
        }

        private static ExprNode ParseOr(List<string> tokens, ref int position)
        {
            ExprNode left = ParseAnd(tokens, ref position);
            while (position < tokens.Count && Keyword(tokens[position]) == "or")
            {
                position++;
                left = new ExprNode { Op = "or", Left = left, Right = ParseAnd(tokens, ref position) };
            }
            return left;
        }

        private static ExprNode ParseAnd(List<string> tokens, ref int position)
        {
            ExprNode left = ParseNot(tokens, ref position);
            while (position < tokens.Count && Keyword(tokens[position]) == "and")
            {
                position++;
                left = new ExprNode { Op = "and", Left = left, Right = ParseNot(tokens, ref position) };
            }
            return left;
        }

        private static ExprNode ParseNot(List<string> tokens, ref int position)
        {
            if (position >= tokens.Count) throw new FormatException("The condition ends too early");
            string token = tokens[position++];
            switch (Keyword(token))
            {
                case "not":
                    return new ExprNode { Op = "not", Left = ParseNot(tokens, ref position) };
                case "(":
                    ExprNode inner = ParseOr(tokens, ref position);
                    if (position >= tokens.Count || tokens[position] != ")") throw new FormatException("A '(' is not closed");
                    position++;
                    return inner;
                case null:
                    return new ExprNode { Op = "id", Name = token };
                default:
                    throw new FormatException("Unexpected '" + token + "'");
            }
        }

        // The operator a token stands for, or null for a name.
        private static string Keyword(string token)
        {
            switch (token.ToLowerInvariant())
            {
                case "|": case "||": case "or": return "or";
                case "&": case "&&": case "and": return "and";
                case "!": case "not": return "not";
                case "(": return "(";
                case ")": return ")";
                default: return null;
            }
        }

        // Names run up to white space or one of ( ) ! & |, so they may hold '.', '-', '_' and the like.
        private static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if ((c == '&' || c == '|') && i + 1 < text.Length && text[i + 1] == c) { tokens.Add(text.Substring(i, 2)); i += 2; continue; }
                if ("()!&|".IndexOf(c) >= 0) { tokens.Add(c.ToString()); i++; continue; }
                int start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && "()!&|".IndexOf(text[i]) < 0) i++;
                tokens.Add(text.Substring(start, i - start));
            }
            return tokens;
        }
    }
}
