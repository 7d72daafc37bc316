using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Ralrivo.Storage.Integration.Lightroom;

/// <summary>
/// A Lightroom develop preset read from its file; None applies no develop settings.
/// </summary>
public sealed record LightroomPreset(string Name, IReadOnlyDictionary<string, string> Settings)
{
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace Crs = "http://ns.adobe.com/camera-raw-settings/1.0/";

    /// <summary>
    /// crs: fields that describe the preset itself (its name, group, what it supports) rather than
    /// a develop setting; they stay out of Settings.
    /// </summary>
    private static readonly HashSet<string> PresetFields = new(StringComparer.Ordinal)
    {
        "Name", "ShortName", "SortName", "Group", "Cluster", "UUID", "PresetType", "Copyright", "ContactInfo",
        "Description", "CameraModelRestriction", "Amount", "SupportsAmount", "SupportsAmount2", "SupportsColor",
        "SupportsMonochrome", "SupportsHighDynamicRange", "SupportsNormalDynamicRange", "SupportsSceneReferred",
        "SupportsOutputReferred", "RequiresRGBTables"
    };

    /// <summary>
    /// Lightroom keeps these version numbers as text, so they stay quoted in the develop text.
    /// </summary>
    private static readonly HashSet<string> TextFields = new(StringComparer.Ordinal) { "ProcessVersion", "Version", "CompatibleVersion" };

    public static LightroomPreset None { get; } = new(string.Empty, new Dictionary<string, string>());

    public bool IsEmpty => Settings.Count == 0;

    /// <summary>
    /// The settings as the Lua table Lightroom stores in a catalog's develop text, keys sorted:
    /// True/False become booleans, numbers stay numbers ("+0.50" gives 0.5), values in braces are
    /// tables, everything else is a quoted string. No preset gives the empty table.
    /// </summary>
    public string DevelopText
    {
        get
        {
            var text = new StringBuilder("s = {\n");
            foreach (var (key, value) in Settings.OrderBy(s => s.Key, StringComparer.Ordinal))
                text.Append('\t').Append(key).Append(" = ").Append(LuaValue(key, value)).Append(",\n");
            return text.Append("}\n").ToString();
        }
    }

    /// <summary>
    /// An empty path means no preset. Files starting with '&lt;' are read as XMP presets (crs:
    /// attributes and elements, on every rdf:Description), anything else as the older .lrtemplate
    /// Lua form, whose settings sit in s.value.settings. The name is the preset's own (crs:Name,
    /// or the Lua title), else the file name. A missing or unreadable file throws.
    /// </summary>
    public static LightroomPreset Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return None;
        var text = File.ReadAllText(path).TrimStart('\uFEFF');
        var fallbackName = Path.GetFileNameWithoutExtension(path);
        try
        {
            return text.TrimStart().StartsWith('<') ? LoadXmp(text, fallbackName) : LoadLua(text, fallbackName);
        }
        catch (Exception exception) when (exception is XmlException or FormatException)
        {
            throw new InvalidDataException($"The Lightroom preset \"{path}\" could not be read: {exception.Message}", exception);
        }
    }

    private static LightroomPreset LoadXmp(string text, string fallbackName)
    {
        using var reader = XmlReader.Create(new StringReader(text), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        var document = XDocument.Load(reader);
        var descriptions = document.Descendants(Rdf + "Description").ToArray();
        if (!descriptions.Any(d => d.Attributes().Any(a => a.Name.Namespace == Crs) || d.Elements().Any(e => e.Name.Namespace == Crs)))
            throw new FormatException("It holds no Camera Raw settings.");
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        string? name = null;
        foreach (var description in descriptions)
        {
            foreach (var attribute in description.Attributes().Where(a => a.Name.Namespace == Crs))
                Add(attribute.Name.LocalName, attribute.Value);
            foreach (var element in description.Elements().Where(e => e.Name.Namespace == Crs))
            {
                var items = element.Elements().Where(e => e.Name == Rdf + "Seq" || e.Name == Rdf + "Bag" || e.Name == Rdf + "Alt").Elements(Rdf + "li").ToArray();
                // A language alternative (rdf:Alt, such as crs:Name) gives its first entry; a list
                // of plain entries, such as a tone curve's "0, 0" points, gives one flat table.
                if (element.Elements(Rdf + "Alt").Any() && items.Length > 0)
                    Add(element.Name.LocalName, items[0].Value);
                else if (items.Length > 0 && items.All(i => !i.HasElements))
                    Add(element.Name.LocalName, "{ " + string.Join(", ", items.SelectMany(i => i.Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)).Select(v => LuaValue("", v))) + " }");
                else if (!element.HasElements)
                    Add(element.Name.LocalName, element.Value);
            }
        }

        return new(string.IsNullOrWhiteSpace(name) ? fallbackName : name, settings);

        void Add(string key, string value)
        {
            if (key == "Name") name = value;
            if (!PresetFields.Contains(key)) settings[key] = value;
        }
    }

    private static LightroomPreset LoadLua(string text, string fallbackName)
    {
        var parser = new LuaParser(text);
        var root = parser.ReadAssignment("s");
        var value = root.FirstOrDefault(e => e.Key == "value").Value as List<KeyValuePair<string?, object>>
            ?? throw new FormatException("It has no value table.");
        var table = value.FirstOrDefault(e => e.Key == "settings").Value as List<KeyValuePair<string?, object>>
            ?? throw new FormatException("It has no develop settings.");
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, item) in table)
            if (key is not null)
                settings[key] = item is List<KeyValuePair<string?, object>> nested ? LuaParser.Write(nested) : (string)item;
        var title = root.FirstOrDefault(e => e.Key == "title").Value as string;
        return new(string.IsNullOrWhiteSpace(title) ? fallbackName : title, settings);
    }

    private static string LuaValue(string key, string value)
    {
        var trimmed = value.Trim();
        if (trimmed.StartsWith('{') && trimmed.EndsWith('}')) return trimmed;
        if (string.Equals(trimmed, "true", StringComparison.OrdinalIgnoreCase)) return "true";
        if (string.Equals(trimmed, "false", StringComparison.OrdinalIgnoreCase)) return "false";
        if (!TextFields.Contains(key) && trimmed.Length > 0 && double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number))
            return number.ToString("R", CultureInfo.InvariantCulture);
        return LuaParser.Quote(value);
    }

    /// <summary>
    /// Reads the subset of Lua that .lrtemplate files use: one assignment of a table whose fields
    /// are name = value, ["name"] = value or bare values; values are strings, numbers, true/false,
    /// nil or tables. Scalars come back as text (strings unquoted), tables as key/value lists.
    /// </summary>
    private sealed class LuaParser(string text)
    {
        private int _position;

        public List<KeyValuePair<string?, object>> ReadAssignment(string name)
        {
            SkipSpace();
            if (ReadName() != name) throw Error($"expected \"{name} =\"");
            Expect('=');
            return ReadValue() as List<KeyValuePair<string?, object>> ?? throw Error("expected a table");
        }

        public static string Write(List<KeyValuePair<string?, object>> table)
            => "{ " + string.Join(", ", table.Select(e =>
                (e.Key is null ? "" : e.Key + " = ") +
                (e.Value is List<KeyValuePair<string?, object>> nested ? Write(nested) : LuaValue(e.Key ?? "", (string)e.Value)))) + " }";

        public static string Quote(string value)
        {
            var text = new StringBuilder("\"");
            foreach (var character in value)
                text.Append(character switch { '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t", _ => character.ToString() });
            return text.Append('"').ToString();
        }

        private object ReadValue()
        {
            SkipSpace();
            if (_position >= text.Length) throw Error("unexpected end");
            var character = text[_position];
            if (character == '{') return ReadTable();
            if (character is '"' or '\'') return ReadString();
            var start = _position;
            while (_position < text.Length && (char.IsLetterOrDigit(text[_position]) || text[_position] is '.' or '-' or '+' or '_')) _position++;
            if (start == _position) throw Error($"unexpected '{character}'");
            var word = text[start.._position];
            // Anything not a keyword is a number; "ZSTR" marks a localizable string and is
            // followed by the string itself.
            if (word == "ZSTR") return ReadValue();
            if (word is "true" or "false" or "nil") return word;
            if (!double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) throw Error($"unexpected \"{word}\"");
            return word;
        }

        private List<KeyValuePair<string?, object>> ReadTable()
        {
            Expect('{');
            var entries = new List<KeyValuePair<string?, object>>();
            while (true)
            {
                SkipSpace();
                if (Peek() == '}') { _position++; return entries; }
                string? key = null;
                var mark = _position;
                if (Peek() == '[')
                {
                    _position++;
                    key = ReadValue() as string;
                    Expect(']');
                    Expect('=');
                }
                else if (ReadName() is { } name && Next() == '=' && Peek(1) != '=')
                {
                    key = name;
                    Expect('=');
                }
                else
                    _position = mark;
                var value = ReadValue();
                if (!Equals(value, "nil")) entries.Add(new(key, value));
                SkipSpace();
                if (Peek() is ',' or ';') _position++;
                else if (Peek() != '}') throw Error("expected ',' or '}'");
            }
        }

        private string ReadString()
        {
            var quote = text[_position++];
            var value = new StringBuilder();
            while (_position < text.Length && text[_position] != quote)
            {
                var character = text[_position++];
                if (character == '\\' && _position < text.Length)
                {
                    var escaped = text[_position++];
                    value.Append(escaped switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => escaped });
                }
                else
                    value.Append(character);
            }
            if (_position >= text.Length) throw Error("unterminated string");
            _position++;
            return value.ToString();
        }

        private string? ReadName()
        {
            SkipSpace();
            var start = _position;
            if (_position < text.Length && (char.IsLetter(text[_position]) || text[_position] == '_'))
                while (_position < text.Length && (char.IsLetterOrDigit(text[_position]) || text[_position] == '_')) _position++;
            return start == _position ? null : text[start.._position];
        }

        private char Next() { SkipSpace(); return Peek(); }

        private char Peek(int ahead = 0) => _position + ahead < text.Length ? text[_position + ahead] : '\0';

        private void Expect(char character)
        {
            SkipSpace();
            if (Peek() != character) throw Error($"expected '{character}'");
            _position++;
        }

        /// <summary>
        /// Skips white space and "--" comments.
        /// </summary>
        private void SkipSpace()
        {
            while (_position < text.Length)
            {
                if (char.IsWhiteSpace(text[_position])) _position++;
                else if (text[_position] == '-' && Peek(1) == '-')
                    while (_position < text.Length && text[_position] != '\n') _position++;
                else return;
            }
        }

        private FormatException Error(string message) => new($"Lua syntax at character {_position}: {message}.");
    }
}
