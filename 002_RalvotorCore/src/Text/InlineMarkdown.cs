using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralvotor.Core.Text;

/// <summary>
/// The inline subset of CommonMark: emphasis, code, links and the
/// backslash and character escapes, parsed the way the reference does
/// rather than as regular expressions. Emphasis is the delicate part —
/// the modulo-3 rule, the preference for the longer delimiter and the
/// multiple-of-three check are exactly what separates `**a*b**` from
/// `*a**b*` — and it is implemented as one pass over a list of nodes
/// carrying explicit open and close flags, not as pairwise matching.
/// `_` is held to the underscore flanking rules; underscores are not
/// allowed to emphasise mid-word. Raw HTML is simply not inline markup:
/// a tag stays as written.
///
/// Not attempted, each for a stated reason: blocks and HTML. Both are
/// built from block structure, which this app does not keep — a fence
/// arrives as two contributions and an indented request is the old tool
/// TUI's gutter, not Markdown.
/// </summary>
internal static partial class InlineMarkdown
{
    [GeneratedRegex(@"^&(?:#[0-9]{1,7}|#[xX][0-9a-fA-F]{1,6}|[A-Za-z][A-Za-z0-9]{1,31});")]
    private static partial Regex Entity();

    [GeneratedRegex(@"^<([A-Za-z0-9.!#$%&'*+/=?^_`{|}~\-]+@[A-Za-z0-9](?:[A-Za-z0-9\-]{0,61}[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9\-]{0,61}[A-Za-z0-9])?)*)>")]
    private static partial Regex MailAutolink();

    // An absolute URI autolink: a scheme, a colon and a run without
    // whitespace or angle brackets.
    [GeneratedRegex(@"^<([A-Za-z][A-Za-z0-9+.\-]{1,31}:[^\s<>]*)>")]
    private static partial Regex UrlAutolink();

    // One node of the inline tree. A delimiter run keeps its original
    // length, because the multiple-of-three rule is about the length as
    // first scanned, and it keeps the flags CommonMark computes for it.
    private enum Kind
    {
        Text,
        Code,
        Delimiter,
        Italic,
        Bold,
        Strike,
        Link
    }

    private sealed class Node
    {
        public Node(Kind kind, string text = "") =>
            (Kind, Text) = (kind, text);

        public Kind Kind { get; }
        public string Text { get; }

        public char Char { get; init; }
        public int Count { get; set; }
        public int Original { get; init; }
        public bool CanOpen { get; set; }
        public bool CanClose { get; set; }

        public string? Url { get; init; }
        public List<Node>? Children { get; init; }
    }

    // A link or image that awaits its bracket.
    private sealed class Bracket
    {
        public Bracket(int index, bool image) =>
            (Index, Image, Active) = (index, image, true);

        public int Index { get; }
        public bool Image { get; }
        public bool Active { get; set; }
    }

    // Parses one block's inline text into styled spans. `ink` and the
    // starting `emphasis` are what the surrounding block already is — a
    // heading is bold by default, so `# *hi*` keeps its italics but reads
    // bold. A span adds its own character to whatever is passed in.
    public static List<StyledSpan> Parse(
        string text,
        Ink ink = Ink.Default,
        Emphasis emphasis = Emphasis.None)
    {
        var items = new List<Node>();
        var brackets = new List<Bracket>();
        var plain = new StringBuilder();

        void Flush()
        {
            if (plain.Length > 0)
            {
                items.Add(new Node(Kind.Text, plain.ToString()));
                plain.Clear();
            }
        }

        var at = 0;
        while (at < text.Length)
        {
            var c = text[at];
            switch (c)
            {
                // The guard means a backslash before a letter, a space or the end of the text
                // falls through to default and is kept as a backslash.
                case '\\' when at + 1 < text.Length && IsAsciiPunctuation(text[at + 1]):
                    // A backslash escapes only punctuation; before anything
                    // else it is the character it stands for.
                    plain.Append(text[at + 1]);
                    at += 2;
                    continue;
                case '`':
                {
                    var run = RunLength(text, at, '`');
                    // The search begins after the opening run and matches only a run of exactly
                    // the same length. In "`` ``a`b`` ``", the single backtick in the middle is
                    // content, not a closer.
                    var close = ClosingBackticks(text, at + run, run);
                    if (close < 0)
                    {
                        // No closing run of the same length: they are
                        // literal, and not a delimiter that could be
                        // rescued later.
                        plain.Append('`', run);
                        at += run;
                        continue;
                    }

                    Flush();
                    var span = text[(at + run)..close];

                    // One leading and one trailing space are removed, but
                    // only where the content is not all space — ` code `
                    // keeps its spaces, ` ` shows one.
                    if (span.Length >= 2 && span[0] == ' ' && span[^1] == ' '
                        && span.Trim(' ').Length > 0)
                    {
                        span = span[1..^1];
                    }

                    items.Add(new Node(Kind.Code, span));
                    at = close + run;
                    continue;
                }
                case '*' or '_':
                {
                    var run = RunLength(text, at, c);
                    Flush();
                    items.Add(Delimiter(text, at, run, c));
                    at += run;
                    continue;
                }
                case '~':
                {
                    // Strikethrough takes two tildes and is this app's
                    // GFM addition; any other run stays literal.
                    var run = RunLength(text, at, '~');
                    // A single `~` and runs of three or more stay literal. Only pairs are
                    // delimiters, and they pair only with another pair.
                    if (run == 2)
                    {
                        Flush();
                        items.Add(Delimiter(text, at, run, '~'));
                    }
                    else
                    {
                        plain.Append('~', run);
                    }
                    at += run;
                    continue;
                }
                case '[':
                    Flush();
                    // Brackets go into the list as text first and become a Link node only when a
                    // valid tail follows. The Bracket records where they sit, and those indices
                    // stay valid because nodes are only ever added after them until the link
                    // closes.
                    items.Add(new Node(Kind.Text, "["));
                    brackets.Add(new Bracket(items.Count - 1, image: false));
                    at++;
                    continue;
                case '!' when at + 1 < text.Length && text[at + 1] == '[':
                    Flush();
                    items.Add(new Node(Kind.Text, "!["));
                    brackets.Add(new Bracket(items.Count - 1, image: true));
                    at += 2;
                    continue;
                case ']':
                    Flush();
                    if (CloseLink(text, ref at, items, brackets))
                    {
                        continue;
                    }

                    items.Add(new Node(Kind.Text, "]"));
                    at++;
                    continue;
                case '<':
                {
                    // The match is anchored with `^` inside the substring that starts at `at`. The
                    // Index check makes sure the match really starts at the `<`.
                    var url = UrlAutolink().Match(text, at, text.Length - at);
                    if (url.Success && url.Index == at)
                    {
                        Flush();
                        var target = url.Groups[1].Value;
                        items.Add(new Node(Kind.Link)
                        {
                            Url = target,
                            Children = [new Node(Kind.Text, target)]
                        });
                        at += url.Length;
                        continue;
                    }

                    var mail = MailAutolink().Match(text, at, text.Length - at);
                    if (mail.Success && mail.Index == at)
                    {
                        Flush();
                        var address = mail.Groups[1].Value;
                        items.Add(new Node(Kind.Link)
                        {
                            Url = "mailto:" + address,
                            Children = [new Node(Kind.Text, address)]
                        });
                        at += mail.Length;
                        continue;
                    }

                    plain.Append('<');
                    at++;
                    continue;
                }
                case '&':
                {
                    var entity = Entity().Match(text, at, text.Length - at);
                    if (entity.Success && entity.Index == at)
                    {
                        // The regex only checks the shape of a named entity. An unknown name
                        // decodes to itself, and in that case the `&` is emitted literally and the
                        // rest is read again as plain text. For example, `&amp;` gives `&`, while
                        // `&foo;` stays `&foo;`.
                        var real = WebUtility.HtmlDecode(entity.Value);
                        if (real != entity.Value)
                        {
                            plain.Append(real);
                            at += entity.Length;
                            continue;
                        }
                    }

                    plain.Append('&');
                    at++;
                    continue;
                }
                default:
                    plain.Append(c);
                    at++;
                    continue;
            }
        }

        Flush();
        ProcessEmphasis(items);

        // The emphasis a node has picked up is what its wrapper nodes
        // say; Flatten turns that into flags on each span.
        var spans = new List<StyledSpan>();
        Flatten(items, ink, emphasis, null, spans);
        return spans;
    }

    // Closes a link or image at `at` and returns whether one closed. The
    // innermost bracket is used up either way; an inactive one closes
    // nothing.
    private static bool CloseLink(
        string text,
        ref int at,
        List<Node> items,
        List<Bracket> brackets)
    {
        if (brackets.Count == 0)
        {
            return false;
        }

        // The bracket is popped before the `(` check. A `]` with no tail therefore uses up its
        // `[`, and in `[a] [b](u)` the first bracket cannot swallow the link that follows.
        var bracket = brackets[^1];
        brackets.RemoveAt(brackets.Count - 1);
        if (!bracket.Active || at + 1 >= text.Length || text[at + 1] != '('
            || !LinkTail(text, at + 2, out var url, out var end))
        {
            return false;
        }

        // The contents are scanned for emphasis alone — their own links
        // and autolinks were resolved as they were read and stand as they
        // are; only the emphasis markers among them are still live.
        var inside = items.GetRange(bracket.Index + 1, items.Count - bracket.Index - 1);
        ProcessEmphasis(inside);

        items.RemoveRange(bracket.Index, items.Count - bracket.Index);
        items.Add(new Node(Kind.Link) { Url = url, Children = inside });

        // A link may not occur inside a link, so an opening link
        // bracket (but not an image's) is deactivated when one closes.
        if (!bracket.Image)
        {
            // Only link brackets still on the stack are turned off, and they are the outer ones.
            // Because images are skipped, a link may still sit inside an image's text.
            foreach (var outer in brackets.Where(each => !each.Image))
            {
                outer.Active = false;
            }
        }

        at = end;
        return true;
    }

    // The destination and the optional title after a link's `(`. The
    // destination is the angle-bracketed form or a balanced bare run; the
    // title is single, double or parenthesised quotes, separated from the
    // destination by whitespace and followed only by spaces before the
    // closing paren.
    private static bool LinkTail(string text, int start, out string url, out int end)
    {
        url = "";
        end = start;
        var at = SkipSpaces(text, start);
        var destination = new StringBuilder();

        if (at < text.Length && text[at] == '<')
        {
            at++;
            while (at < text.Length && text[at] != '>')
            {
                // A `<` inside an angle-bracketed destination fails the link, and so does a
                // missing `>`. Escaped characters are kept without their backslash.
                if (text[at] == '<')
                {
                    return false;
                }

                if (text[at] == '\\' && at + 1 < text.Length && IsAsciiPunctuation(text[at + 1]))
                {
                    at++;
                }

                destination.Append(text[at]);
                at++;
            }

            if (at >= text.Length)
            {
                return false;
            }

            at++;
        }
        else
        {
            var depth = 0;
            while (at < text.Length && !char.IsWhiteSpace(text[at]) && !char.IsControl(text[at]))
            {
                var c = text[at];
                if (c == '\\' && at + 1 < text.Length && IsAsciiPunctuation(text[at + 1]))
                {
                    destination.Append(text[at + 1]);
                    at += 2;
                    continue;
                }

                if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    if (depth == 0)
                    {
                        break;
                    }

                    depth--;
                }

                destination.Append(c);
                at++;
            }

            // An unbalanced `(` fails the whole link, and the text falls back to literal brackets.
            // An unbalanced `)` ends the destination early instead, which is how `[a](b))` leaves
            // one `)` behind.
            if (depth != 0)
            {
                return false;
            }
        }

        // A title, if it is there at all, is separated from the
        // destination and runs to its closing quote or paren.
        var whitespace = at;
        at = SkipSpaces(text, at);
        // A title needs at least one space or tab before it. `(u"t")` reads its quote as part of
        // the destination, because the bare run stops only at whitespace or an unbalanced `)`.
        var hasTitle = at > whitespace && at < text.Length && text[at] is '"' or '\'' or '(';
        if (hasTitle)
        {
            var quote = text[at] == '(' ? ')' : text[at];
            at++;
            while (at < text.Length && text[at] != quote)
            {
                // An escape inside the title jumps over the next character, so `\"` does not end
                // the title. The title text itself is thrown away; only the destination is kept.
                at += text[at] == '\\' && at + 1 < text.Length ? 2 : 1;
            }

            if (at >= text.Length)
            {
                return false;
            }

            at = SkipSpaces(text, at + 1);
        }

        if (at >= text.Length || text[at] != ')')
        {
            return false;
        }

        url = destination.ToString();
        end = at + 1;
        return true;
    }

    private static int SkipSpaces(string text, int at)
    {
        while (at < text.Length && text[at] is ' ' or '\t')
        {
            at++;
        }

        return at;
    }

    // A run of emphasis characters, with the open and close flags its
    // flanking gives it; the edges of the text count as space.
    private static Node Delimiter(string text, int at, int run, char c)
    {
        // If a surrogate half is lone or cannot be decoded, it counts as space, just like the edge
        // of the text. So a broken character next to a run never blocks it.
        var before = at > 0
            && Rune.DecodeLastFromUtf16(text.AsSpan(0, at), out var prior, out _) == OperationStatus.Done
            ? prior
            : new Rune(' ');
        var after = at + run < text.Length
            && Rune.DecodeFromUtf16(text.AsSpan(at + run), out var next, out _) == OperationStatus.Done
            ? next
            : new Rune(' ');

        var beforeIsSpace = IsSpace(before);
        var afterIsSpace = IsSpace(after);
        var beforeIsPunctuation = IsPunctuation(before);
        var afterIsPunctuation = IsPunctuation(after);

        // A run is left-flanking when it is not followed by space, and either not followed by
        // punctuation or preceded by space or punctuation. Right-flanking is the mirror image.
        // Both use the original text, not what escapes became.
        var leftFlanking = !afterIsSpace && (!afterIsPunctuation || beforeIsSpace || beforeIsPunctuation);
        var rightFlanking = !beforeIsSpace && (!beforeIsPunctuation || afterIsSpace || afterIsPunctuation);

        bool canOpen, canClose;
        if (c == '_')
        {
            // Underscores are deliberately stricter: they may open after
            // punctuation and close before it, but not mid-word, which is
            // what keeps identifiers like `per_45_degree` intact.
            canOpen = leftFlanking && (!rightFlanking || beforeIsPunctuation);
            canClose = rightFlanking && (!leftFlanking || afterIsPunctuation);
        }
        else
        {
            canOpen = leftFlanking;
            canClose = rightFlanking;
        }

        return new Node(Kind.Delimiter)
        {
            Char = c,
            Count = run,
            Original = run,
            CanOpen = canOpen,
            CanClose = canClose
        };
    }

    // Pairs openers and closers into emphasis nodes, CommonMark's §6.4
    // walk over a flat list. Matching is nearest-first.
    private static void ProcessEmphasis(List<Node> list)
    {
        var position = 0;
        while (position < list.Count)
        {
            var close = list[position];
            if (close.Kind != Kind.Delimiter || !close.CanClose || close.Count == 0)
            {
                position++;
                continue;
            }

            int opener = -1;
            for (var back = position - 1; back >= 0; back--)
            {
                var open = list[back];
                if (open.Kind != Kind.Delimiter || open.Char != close.Char
                    || !open.CanOpen || open.Count == 0)
                {
                    continue;
                }

                // Strikethrough has one strength and no congruence rule.
                if (close.Char == '~')
                {
                    if (open.Count == close.Count)
                    {
                        opener = back;
                        break;
                    }

                    continue;
                }

                // Rule of three: when either side could both open and close, a pair whose original
                // lengths add up to a multiple of 3 is rejected unless both are multiples of 3.
                // This is what leaves `*a**b*` as italic around a literal `**` rather than closing
                // on it.
                if ((open.CanClose || close.CanOpen)
                    && (open.Original + close.Original) % 3 == 0
                    && (open.Original % 3 != 0 || close.Original % 3 != 0))
                {
                    continue;
                }

                opener = back;
                break;
            }

            if (opener < 0)
            {
                // No opener: nothing closes here, so the closer matches
                // nothing either — unless it can also open, in which case
                // it is left alone to be an opener for a closer further
                // on.
                if (!close.CanOpen)
                {
                    close.CanClose = false;
                }

                position++;
                continue;
            }

            var opening = list[opener];
            const int cap = 2;
            // Two characters are taken whenever both runs hold two or more, so `***a***` becomes
            // bold inside italic; one is taken only when either side has a single character left.
            // A tilde pair always uses both of its characters.
            var used = close.Char == '~' ? 2 : opening.Count >= 2 && close.Count >= 2 ? cap : 1;
            var kind = close.Char == '~' ? Kind.Strike : used == cap ? Kind.Bold : Kind.Italic;

            opening.Count -= used;
            close.Count -= used;

            // Everything between the pair, including delimiters that never matched, becomes the
            // children of the new wrapper. Those delimiters are not scanned again, so they print
            // as written.
            var children = list.GetRange(opener + 1, position - opener - 1);
            list.RemoveRange(opener + 1, position - opener - 1);
            list.Insert(opener + 1, new Node(kind) { Children = children });
            // The wrapper now sits at opener + 1, so the closer is at opener + 2. If the opener is
            // used up and removed, the closer moves down one place, and position follows it. A
            // closer that still has characters left is looked at again from the same spot.
            position = opener + 2;

            if (opening.Count == 0)
            {
                list.RemoveAt(opener);
                position--;
            }

            if (close.Count == 0)
            {
                list.RemoveAt(position);
            }
        }
    }

    // The finished tree, back into styled spans; emphasis and the link
    // reduce to flags and a destination, which is all a span keeps.
    private static void Flatten(
        List<Node> nodes,
        Ink ink,
        Emphasis emphasis,
        string? link,
        List<StyledSpan> spans)
    {
        foreach (var node in nodes)
        {
            switch (node.Kind)
            {
                case Kind.Text:
                    Spans.Add(spans, new StyledSpan(node.Text, ink, emphasis, link));
                    break;
                case Kind.Code:
                    Spans.Add(spans, new StyledSpan(node.Text, ink, emphasis | Emphasis.Code, link));
                    break;
                case Kind.Delimiter:
                    // What the scan left unpaired stays as it was written.
                    Spans.Add(spans, new StyledSpan(new string(node.Char, node.Count), ink, emphasis, link));
                    break;
                case Kind.Italic:
                    Flatten(node.Children!, ink, emphasis | Emphasis.Italic, link, spans);
                    break;
                case Kind.Bold:
                    Flatten(node.Children!, ink, emphasis | Emphasis.Bold, link, spans);
                    break;
                case Kind.Strike:
                    Flatten(node.Children!, ink, emphasis | Emphasis.Strike, link, spans);
                    break;
                case Kind.Link:
                    // The outermost link wins. `??` keeps an enclosing destination, although the
                    // bracket deactivation should already keep links from nesting.
                    Flatten(node.Children!, ink, emphasis, link ?? node.Url, spans);
                    break;
            }
        }
    }

    private static int RunLength(string text, int at, char c)
    {
        var end = at;
        while (end < text.Length && text[end] == c)
        {
            end++;
        }

        return end - at;
    }

    // The start of the next backtick run of exactly `length`, which is
    // how code spans close.
    private static int ClosingBackticks(string text, int from, int length)
    {
        var at = from;
        while (at < text.Length)
        {
            if (text[at] != '`')
            {
                at++;
                continue;
            }

            var run = RunLength(text, at, '`');
            if (run == length)
            {
                return at;
            }

            at += run;
        }

        return -1;
    }

    private static bool IsAsciiPunctuation(char c) =>
        c is (>= '!' and <= '/') or (>= ':' and <= '@') or (>= '[' and <= '`') or (>= '{' and <= '~');

    /// <summary>
    /// Both checks are used so that no-break spaces count as space when deciding flanking.
    /// </summary>
    private static bool IsSpace(Rune rune) =>
        Rune.IsWhiteSpace(rune) || Rune.GetUnicodeCategory(rune) == UnicodeCategory.SpaceSeparator;

    // ASCII punctuation, and beyond ASCII the Unicode punctuation
    // categories; symbols outside ASCII do not count.
    private static bool IsPunctuation(Rune rune)
    {
        if (rune.IsAscii)
        {
            return IsAsciiPunctuation((char)rune.Value);
        }

        var category = Rune.GetUnicodeCategory(rune);
        return category is UnicodeCategory.ConnectorPunctuation
            or UnicodeCategory.DashPunctuation
            or UnicodeCategory.OpenPunctuation
            or UnicodeCategory.ClosePunctuation
            or UnicodeCategory.InitialQuotePunctuation
            or UnicodeCategory.FinalQuotePunctuation
            or UnicodeCategory.OtherPunctuation;
    }
}
