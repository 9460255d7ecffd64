/*
 * Parses a line-based config text into ordered key/value entries, tracking the current section and
 * collecting per-line problems instead of throwing. Parse walks the lines once and keeps the
 * latest key open while indented lines pile up under it. Flush turns the open key and its
 * continuation lines into a CfgEntry whenever a non-indented line, a comment, a section header, a
 * non-continuing blank line or the end of input arrives. JoinValue and FirstIndent rebuild a
 * multi-line value with the separator DetectNewLine found in the source, and TryGet looks entries
 * up by key, with later entries winning.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CustomLobbyCode.Core;

/// <summary>Отдельная запись CFG после разбора.</summary>
public sealed class CfgEntry
{
    /// <summary>
    /// Null arguments become empty strings, so Section, Key and Value are never null.
    /// </summary>
    public CfgEntry(string section, string key, string value, int lineNumber)
    {
        Section = section ?? string.Empty;
        Key = key ?? string.Empty;
        Value = value ?? string.Empty;
        LineNumber = lineNumber;
    }

    /// <summary>Имя секции без скобок; пусто до первой секции.</summary>
    public string Section { get; }

    /// <summary>Ключ записи.</summary>
    public string Key { get; }

    /// <summary>Полное значение, склеенное из продолжающихся строк.</summary>
    public string Value { get; }

    /// <summary>Номер строки начала записи, считается с 1.</summary>
    public int LineNumber { get; }

    public override string ToString()
    {
        return "[" + Section + "] " + Key + " = " + Value;
    }
}

/// <summary>
/// Read-only разбор формата CFG без подмены типов и порядка неизвестных секций.
/// Продолжающая строчка с отступом присоединяется к значению ключа.
/// </summary>
public sealed class CfgDocument
{
    private readonly List<CfgEntry> _entries = new List<CfgEntry>();
    private readonly List<string> _errors = new List<string>();

    private CfgDocument(string newLine)
    {
        // An empty separator falls back to the platform newline, so JoinValue always has a
        // separator to join with.
        NewLine = string.IsNullOrEmpty(newLine) ? Environment.NewLine : newLine;
    }

    /// <summary>Разделитель строк исходного файла.</summary>
    public string NewLine { get; }

    /// <summary>Записи в порядке появления.</summary>
    public IReadOnlyList<CfgEntry> Entries => _entries;

    /// <summary>Ошибки по строкам; пустой список значит чистый разбор.</summary>
    public IReadOnlyList<string> Errors => _errors;

    /// <summary>Разобрать текст CFG.</summary>
    public static CfgDocument Parse(string text)
    {
        string source = text ?? string.Empty;
        var document = new CfgDocument(DetectNewLine(source));
        // CR LF and lone CR breaks are turned into LF before splitting, so line numbers count the
        // same for every style; the original style survives only in NewLine. A trailing break
        // yields a final empty line, which only flushes.
        string[] lines = source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        string section = string.Empty;
        // pending holds the head value of the open key, while a non-null pendingKey is what marks
        // a key as open.
        CfgEntry pending = null;
        var continuation = new List<string>();
        int pendingLine = 0;
        string pendingKey = null;

        // Does nothing when no key is open. The entry is stored under the current section, which
        // is still the key's own section because a header line always flushes first.
        void Flush()
        {
            if (pendingKey == null) return;
            string value = JoinValue(pending?.Value ?? string.Empty, continuation, document.NewLine);
            document._entries.Add(new CfgEntry(section, pendingKey, value, pendingLine));
            pendingKey = null;
            pending = null;
            continuation.Clear();
        }

        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            int number = i + 1;

            if (line.Length == 0)
            {
                // A blank line inside an indented block is kept as an empty continuation only when
                // the next non-blank line is indented; otherwise it closes the entry. For "Key =
                // a", "", "  b" the value is "a", "" and "b" joined by NewLine.
                if (pendingKey != null && NextLineContinues(lines, i + 1))
                {
                    continuation.Add(string.Empty);
                    continue;
                }

                Flush();
                continue;
            }

            char first = line[0];
            // Only space and tab count as indentation, so an indented '#' or '[' is value text,
            // not a comment or a header.
            if (first == ' ' || first == '\t')
            {
                if (pendingKey == null)
                {
                    document._errors.Add("line " + number + ": indented text without a key above it is ignored");
                    continue;
                }

                continuation.Add(line);
                continue;
            }

            // Every non-blank, non-indented line closes the open entry before it is read, so a
            // comment between a key and indented text turns that text into an orphan error.
            Flush();

            if (first == '#' || first == ';')
            {
                continue;
            }

            if (first == '[')
            {
                // Text after the first ']' is ignored, and "[]" selects the empty section, the
                // same one used before any header.
                int close = line.IndexOf(']');
                if (close < 0)
                {
                    document._errors.Add("line " + number + ": section header is not closed with ']'");
                    continue;
                }

                section = line.Substring(1, close - 1).Trim();
                continue;
            }

            int equals = line.IndexOf('=');
            // Covers both a line with no '=' and a line starting with '='. Later '=' signs stay in
            // the value, so "a=b=c" gives key "a" and value "b=c".
            if (equals <= 0)
            {
                document._errors.Add("line " + number + ": expected 'Key = Value'");
                continue;
            }

            string key = line.Substring(0, equals).Trim();
            // The value loses only spaces and tabs at its ends, while the key uses full whitespace
            // trimming.
            string value = line.Substring(equals + 1).Trim(' ', '\t');
            if (key.Length == 0)
            {
                document._errors.Add("line " + number + ": the key before '=' is empty");
                continue;
            }

            pendingKey = key;
            pendingLine = number;
            pending = new CfgEntry(section, key, value, number);
        }

        Flush();
        return document;
    }

    /// <summary>Последняя запись с тем же именем ключа без учета регистра.</summary>
    public bool TryGet(string key, out CfgEntry entry)
    {
        // Scans from the end, so a key repeated anywhere, even in different sections, returns its
        // last occurrence; the section is not part of the match.
        for (int i = _entries.Count - 1; i >= 0; i--)
        {
            if (string.Equals(_entries[i].Key, key, StringComparison.OrdinalIgnoreCase))
            {
                entry = _entries[i];
                return true;
            }
        }

        entry = null;
        return false;
    }

    private static bool NextLineContinues(string[] lines, int index)
    {
        // Skips any run of blank lines and reports whether the first non-blank line starts with a
        // space or tab; reaching the end of input gives false.
        for (int i = index; i < lines.Length; i++)
        {
            if (lines[i].Length == 0)
            {
                continue;
            }

            return lines[i][0] == ' ' || lines[i][0] == '\t';
        }

        return false;
    }

    private static string JoinValue(string head, List<string> continuation, string newLine)
    {
        if (continuation.Count == 0)
        {
            return head;
        }

        // The leading whitespace of the first non-blank continuation is removed from every line,
        // so deeper indentation is kept relative to it: "    b" then "      c" give the lines "b"
        // and "  c". A line that does not start with that exact indent loses all of its leading
        // spaces and tabs instead.
        string indent = FirstIndent(continuation);
        var builder = new StringBuilder(head);
        for (int i = 0; i < continuation.Count; i++)
        {
            string line = continuation[i];
            string stripped;
            if (line.Trim(' ', '\t').Length == 0)
            {
                stripped = string.Empty;
            }
            else if (indent.Length > 0 && line.StartsWith(indent, StringComparison.Ordinal))
            {
                stripped = line.Substring(indent.Length);
            }
            else
            {
                stripped = line.TrimStart(' ', '\t');
            }

            builder.Append(newLine);
            builder.Append(stripped);
        }

        // Blank continuations add only a separator, so trailing ones are dropped here; with "\r\n"
        // both characters of each are removed.
        while (builder.Length > 0 && (builder[builder.Length - 1] == '\n' || builder[builder.Length - 1] == '\r'))
        {
            builder.Length -= 1;
        }

        return builder.ToString();
    }

    private static string FirstIndent(List<string> lines)
    {
        for (int i = 0; i < lines.Count; i++)
        {
            string line = lines[i];
            if (line.Trim(' ', '\t').Length == 0)
            {
                continue;
            }

            int length = 0;
            while (length < line.Length && (line[length] == ' ' || line[length] == '\t'))
            {
                length++;
            }

            return line.Substring(0, length);
        }

        return string.Empty;
    }

    private static string DetectNewLine(string text)
    {
        if (text == null)
        {
            return Environment.NewLine;
        }

        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '\n')
            {
                continue;
            }

            // The first LF decides: "\r\n" when a CR comes right before it, otherwise "\n".
            return i > 0 && text[i - 1] == '\r' ? "\r\n" : "\n";
        }

        // With no LF at all, any CR selects "\r\n", and text without line breaks uses the platform
        // newline.
        return text.IndexOf('\r') >= 0 ? "\r\n" : Environment.NewLine;
    }
}
