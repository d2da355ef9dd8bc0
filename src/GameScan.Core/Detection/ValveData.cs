using System.Text;

namespace GameScan.Core.Detection;

/// <summary>
/// A parsed node of a Valve data (KeyValues "VDF") file. Text values are kept as written — converting a stored
/// number is left to the caller, which knows what the field means.
/// </summary>
public sealed class ValveDataNode
{
    /// <summary>
    /// Case-insensitive keys are what let "AppState", "appid" and "StateFlags" match however the
    /// file spells them.
    /// </summary>
    private readonly Dictionary<string, ValveDataNode> _children =
        new(StringComparer.OrdinalIgnoreCase);

    internal ValveDataNode(string? value)
    {
        Value = value;
    }

    /// <summary>The scalar text for this node, or null when this node is a block and holds children instead.</summary>
    public string? Value { get; }

    /// <summary>Child entries, keyed without regard to case.</summary>
    public IReadOnlyDictionary<string, ValveDataNode> Children => _children;

    /// <summary>The child under a key, or null when there is none.</summary>
    public ValveDataNode? this[string key] => _children.GetValueOrDefault(key);

    /// <summary>The child's own text, or null when the key is absent.</summary>
    public string? GetString(string key) => this[key]?.Value;

    /// <summary>Maps a key to its parsed node; a later entry with the same key replaces the earlier one.</summary>
    internal void Set(string key, ValveDataNode node)
    {
        _children[key] = node;
    }
}

/// <summary>
/// Parses Valve's text data format: key/value pairs, composed into trees by curly brackets where a key's
/// value is another set of pairs. A quoted or a bare token each count as one key or value; a key followed by
/// a close bracket or by the end of the text is an error.
/// </summary>
public static class ValveDataFile
{
    /// <summary>Deeper nesting is treated as a damaged file.</summary>
    private const int MaxDepth = 64;

    /// <summary>Parses a data file's whole text into its root node, which has no text of its own.</summary>
    public static ValveDataNode Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        Reader reader = new(text);
        ValveDataNode root = new(null);
        ReadMembers(reader, root, 0, false);
        return root;
    }

    private static void ReadMembers(Reader reader, ValveDataNode parent, int depth, bool insideBlock)
    {
        // Depth grows by one per opened block, so the root is 0 and a 65th nested block throws
        // rather than recursing without limit.
        if (depth > MaxDepth)
        {
            throw new FormatException("The file is nested too deeply.");
        }

        while (true)
        {
            // A key must be text; the switch returns or throws on every other kind, so reaching
            // the value read means the key is text.
            Token key = reader.Next();
            switch (key.Kind)
            {
                case TokenKind.End:
                    // End of text is only valid at the root; inside a block it means the closing
                    // brace was lost.
                    if (insideBlock)
                    {
                        throw new FormatException("A block was opened but never closed.");
                    }

                    return;

                case TokenKind.Close:
                    if (insideBlock)
                    {
                        return;
                    }

                    throw new FormatException("Found a closing brace with no block open.");

                case TokenKind.Open:
                    throw new FormatException("Found an opening brace where a key was expected.");
            }

            Token value = reader.Next();
            switch (value.Kind)
            {
                case TokenKind.Text:
                    parent.Set(key.Text, new ValveDataNode(value.Text));
                    break;

                case TokenKind.Open:
                    ValveDataNode block = new(null);
                    ReadMembers(reader, block, depth + 1, true);
                    // The block is attached only after its members parse, so a failure inside
                    // leaves the parent unchanged and the exception ends the whole parse.
                    parent.Set(key.Text, block);
                    break;

                // Covers both a close brace and the end of text straight after a key.
                default:
                    // A key with no value is a damaged file, never a record.
                    throw new FormatException($"The key \"{key.Text}\" has no value.");
            }
        }
    }

    private readonly record struct Token(TokenKind Kind, string Text);

    /// <summary>
    /// Turns the text into tokens: whitespace is insignificant, <c>//</c> starts a comment that ends the line,
    /// and a quoted or a bare token each reach the tree as one key or one value.
    /// </summary>
    private sealed class Reader
    {
        private readonly string _text;
        private int _position;

        public Reader(string text)
        {
            _text = text;
        }

        public Token Next()
        {
            SkipWhitespaceAndComments();

            if (_position >= _text.Length)
            {
                // End is returned on every call past the last character, so repeated reads never
                // run past the text.
                return new Token(TokenKind.End, string.Empty);
            }

            char start = _text[_position];
            if (start == '{')
            {
                _position++;
                return new Token(TokenKind.Open, string.Empty);
            }

            if (start == '}')
            {
                _position++;
                return new Token(TokenKind.Close, string.Empty);
            }

            return start == '"' ? ReadQuoted() : ReadBare();
        }

        private void SkipWhitespaceAndComments()
        {
            while (_position < _text.Length)
            {
                char ch = _text[_position];
                if (char.IsWhiteSpace(ch))
                {
                    _position++;
                    continue;
                }

                // A single slash is left for the bare-token reader, so a value such as a path
                // starting with one slash still parses.
                if (ch == '/' && _position + 1 < _text.Length && _text[_position + 1] == '/')
                {
                    // The newline itself is left for the whitespace branch to consume.
                    while (_position < _text.Length && _text[_position] != '\n')
                    {
                        _position++;
                    }

                    continue;
                }

                return;
            }
        }

        private Token ReadQuoted()
        {
            _position++; // the opening quote
            StringBuilder text = new();
            while (_position < _text.Length)
            {
                char ch = _text[_position++];
                if (ch == '"')
                {
                    return new Token(TokenKind.Text, text.ToString());
                }

                // A backslash as the last character of the text is appended as written and the
                // loop then ends, so the value is reported as unclosed.
                if (ch == '\\' && _position < _text.Length)
                {
                    char escaped = _text[_position++];
                    switch (escaped)
                    {
                        case '\\': text.Append('\\'); break;
                        case '"': text.Append('"'); break;
                        case 'n': text.Append('\n'); break;
                        case 't': text.Append('\t'); break;

                        // An unknown escape keeps its slash, which is what a path-bearing file means.
                        default: text.Append('\\').Append(escaped); break;
                    }

                    continue;
                }

                text.Append(ch);
            }

            // Reached when the text ends before a closing quote, including after a trailing
            // escape.
            throw new FormatException("A quoted value was never closed.");
        }

        private Token ReadBare()
        {
            int start = _position;
            // A bare token stops at whitespace, a quote or a brace, so "a{" reads as the token "a"
            // followed by an open brace.
            while (_position < _text.Length && !char.IsWhiteSpace(_text[_position])
                && _text[_position] is not ('"' or '{' or '}'))
            {
                _position++;
            }

            // At least one character is always consumed here, since Next only calls this on a
            // character that is not whitespace, a quote or a brace.
            return new Token(TokenKind.Text, _text[start.._position]);
        }
    }

    private enum TokenKind
    {
        Text,
        Open,
        Close,
        End,
    }
}
