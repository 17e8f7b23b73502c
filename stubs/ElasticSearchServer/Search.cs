// Stand-in for an Elasticsearch 7 node, written from what the NEST 7.17.5 client sends; it is not Elasticsearch.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ElasticSearchServer;

/// <summary>A mapped field: where its values are in _source and how they compare.</summary>
class Field
{
    public string Name;
    public string[] Path;
    public JsonObject Def;
    public string Type => Def == null ? null : (string)Def["type"] ?? "object";
    public bool Text => Type == "text";
    public bool Numeric => Type is "long" or "integer" or "short" or "byte" or "double" or "float" or "half_float" or "scaled_float" or "date";

    public static Field Resolve(Index ix, string name)
    {
        var path = new List<string>();
        JsonObject props = ix.Properties, def = null;
        foreach (var part in name.Split('.'))
        {
            if (def?["fields"]?[part] is JsonObject sub)
                def = sub;
            else
            {
                def = props?[part] as JsonObject;
                props = def?["properties"] as JsonObject;
                path.Add(part);
            }
        }
        return new Field { Name = name, Path = path.ToArray(), Def = def };
    }

    /// <summary>Tokens of each value: analyzed for text, else the value in comparable form.</summary>
    public List<List<string>> TokenLists(Index ix, Doc d)
    {
        IEnumerable<JsonNode> Flat(JsonNode n) => n is JsonArray a ? a.SelectMany(Flat) : n == null ? [] : [n];
        IEnumerable<JsonNode> values = Def == null ? [] : [d.Source];
        foreach (var p in Path)
            values = values.SelectMany(n => Flat((n as JsonObject)?[p]));
        return values.Select(v => Text ? Search.Analyze(ix, (string)Def["analyzer"], Search.Str(v)) : [Canon(v)]).ToList();
    }

    public HashSet<string> Terms(Index ix, Doc d) => TokenLists(ix, d).SelectMany(t => t).ToHashSet();

    /// <summary>Numbers, and dates as epoch milliseconds, in invariant round-trip form.</summary>
    public string Canon(JsonNode v)
    {
        string s = Search.Str(v);
        if (!Numeric)
            return Type == "boolean" ? s.ToLowerInvariant() : s;
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
            return n.ToString("R", CultureInfo.InvariantCulture);
        if (Type == "date" && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
            return date.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        throw new EsException(400, "query_shard_exception", $"failed to create query: failed to parse [{s}] for field [{Name}] of type [{Type}]");
    }

    public int Compare(string a, string b) =>
        Numeric ? double.Parse(a, CultureInfo.InvariantCulture).CompareTo(double.Parse(b, CultureInfo.InvariantCulture))
        : Type == "icu_collation_keyword" ? StringComparer.InvariantCulture.Compare(a, b)
        : string.CompareOrdinal(a, b);
}

static class Search
{
    public static string Str(JsonNode v) => v is JsonValue && v.GetValueKind() == JsonValueKind.String ? (string)v : v?.ToJsonString();

    public static JsonObject Shards() => new() { ["total"] = 1, ["successful"] = 1, ["failed"] = 0 };

    static EsException Bad(string reason) => new(400, "parsing_exception", reason);

    public static List<string> Analyze(Index ix, string analyzer, string text)
    {
        analyzer ??= "standard";
        var custom = ix.Analysis?["analyzer"]?[analyzer];
        string tokenizer = custom != null ? (string)custom["tokenizer"] : analyzer is "whitespace" or "keyword" ? analyzer : "standard";
        var filters = custom?["filter"] as JsonArray ?? (tokenizer == "standard" ? ["lowercase"] : []);
        var def = ix.Analysis?["tokenizer"]?[tokenizer];
        // The standard tokenizer is imitated here by one regular expression for words, with
        // letters or digits joined by a few inner punctuation marks, whereas Elasticsearch's
        // standard tokenizer follows the full Unicode word-break rules.
        var tokens = ((string)def?["type"] ?? tokenizer) switch
        {
            "whitespace" => text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries),
            "keyword" => [text],
            "pattern" => Pattern(def, text),
            _ => Regex.Matches(text, @"\w+(?:(?<=\p{L})[.'’:](?=\p{L})\w+|(?<=\p{N})[.,](?=\p{N})\w+)*").Select(m => m.Value),
        };
        // Of an analyzer's filters only lowercase has an effect here, and character filters are
        // never read; Elasticsearch runs every filter and char_filter that the analyzer lists.
        return tokens.Select(t => filters.Any(f => (string)f == "lowercase") ? t.ToLowerInvariant() : t).ToList();
    }

    /// <summary>ECMAScript mode when the pattern allows it, so \w and \d are ASCII as in Java regular expressions.</summary>
    static IEnumerable<string> Pattern(JsonNode def, string text)
    {
        string pattern = (string)def["pattern"] ?? @"\W+";
        Regex re;
        try { re = new Regex(pattern, RegexOptions.ECMAScript); }
        catch (ArgumentException) { re = new Regex(pattern); }
        int group = (int?)def["group"] ?? -1;
        return (group < 0 ? re.Split(text) : re.Matches(text).Select(m => m.Groups[group].Value)).Where(t => t.Length > 0);
    }

    public static JsonObject Run(Index ix, JsonObject body)
    {
        var query = Compile(ix, body["query"] ?? new JsonObject { ["match_all"] = new JsonObject() });
        var sorts = new List<(Field field, bool desc)>();
        foreach (var s in body["sort"] as JsonArray ?? (body["sort"] == null ? [] : [body["sort"].DeepClone()]))
        {
            var (name, order) = s is JsonObject o ? (o.First().Key, Str((o.First().Value as JsonObject)?["order"] ?? o.First().Value)) : (Str(s), null);
            var field = Field.Resolve(ix, name);
            if (field.Def == null)
                throw new EsException(400, "query_shard_exception", $"No mapping found for [{name}] in order to sort on", "search_phase_execution_exception");
            if (field.Text)
                throw new EsException(400, "illegal_argument_exception", $"Fielddata is disabled on text fields by default. Set fielddata=true on [{name}] in order to load fielddata in memory by uninverting the inverted index. Note that this can however use significant memory. Alternatively use a keyword field instead.", "search_phase_execution_exception");
            sorts.Add((field, order == "desc"));
        }

        var hits = new List<(Doc doc, double score, string[] keys)>();
        // A multi-valued sort field is keyed here by the first term of an unordered set, whereas
        // Elasticsearch by default sorts by the smallest value in ascending and the largest in
        // descending order.
        foreach (var d in ix.Docs)
            if (query(d) is double score)
                hits.Add((d, score, sorts.Select(s => s.field.Terms(ix, d).FirstOrDefault()).ToArray()));

        int Compare((Doc, double score, string[] keys) x, (Doc, double score, string[] keys) y)
        {
            for (int i = 0; i < sorts.Count; i++)
            {
                string a = x.keys[i], b = y.keys[i];
                int c = a == null || b == null ? (a == null ? 1 : 0) - (b == null ? 1 : 0) : sorts[i].field.Compare(a, b) * (sorts[i].desc ? -1 : 1);
                if (c != 0)
                    return c;
            }
            return sorts.Count == 0 ? y.score.CompareTo(x.score) : 0;
        }

        bool sorted = sorts.Count > 0;
        var page = hits.OrderBy(h => h, Comparer<(Doc, double, string[])>.Create(Compare)).Skip((int?)body["from"] ?? 0).Take((int?)body["size"] ?? 10)
            .Select(h => new JsonObject { ["_index"] = ix.Name, ["_type"] = "_doc", ["_id"] = h.doc.Id, ["_score"] = sorted ? null : h.score, ["_source"] = h.doc.Source.DeepClone() });
        var result = new JsonObject();
        var track = body["track_total_hits"];
        long limit = track == null ? 10000 : track.GetValueKind() switch { JsonValueKind.True => long.MaxValue, JsonValueKind.False => -1, _ => (long)track };
        if (limit >= 0)
            result["total"] = new JsonObject { ["value"] = Math.Min(hits.Count, limit), ["relation"] = hits.Count > limit ? "gte" : "eq" };
        result["max_score"] = sorted || hits.Count == 0 ? null : hits.Max(h => h.score);
        result["hits"] = new JsonArray(page.ToArray());
        // took and _shards are fixed values here, unlike Elasticsearch, which reports the real
        // time and shard counts.
        return new JsonObject { ["took"] = 1, ["timed_out"] = false, ["_shards"] = Shards(), ["hits"] = result };
    }

    /// <summary>A compiled query gives a document's score, or null when it does not match.</summary>
    static Func<Doc, double?> Compile(Index ix, JsonNode node)
    {
        if (node is not JsonObject { Count: 1 } q || q.First().Value is not JsonObject arg)
            throw Bad("query malformed, must start with start_object");
        string type = q.First().Key;
        // Scores here are simple counts: 1 for match_all, term, terms and range, the number of
        // matched tokens for match, and sums in bool, rather than Elasticsearch's BM25 relevance
        // scores.
        if (type == "match_all")
            return d => 1;
        if (type == "bool")
            return Bool(ix, arg);
        if (type == "query_string")
            return QueryString(ix, arg);
        if (type is not ("term" or "terms" or "range" or "match"))
            throw Bad($"unknown query [{type}]");

        var (name, value) = arg.FirstOrDefault(kv => kv.Key is not ("boost" or "_name"));
        var f = Field.Resolve(ix, name ?? throw Bad($"[{type}] query requires a field"));
        var o = value as JsonObject;
        if (type == "term")
        {
            string t = f.Canon(o?["value"] ?? value);
            return d => f.Terms(ix, d).Contains(t) ? 1 : null;
        }
        if (type == "terms")
        {
            var set = (value as JsonArray ?? throw Bad("[terms] query requires an array")).Select(f.Canon).ToHashSet();
            return d => f.Terms(ix, d).Overlaps(set) ? 1 : null;
        }
        if (type == "range")
        {
            // Only the four bounds are read; format and time_zone, which Elasticsearch applies,
            // are ignored here.
            var bounds = new[] { "gt", "gte", "lt", "lte" }.Where(k => o?[k] != null).Select(k => (k, v: f.Canon(o[k]))).ToList();
            bool In(string t) => bounds.All(b => f.Compare(t, b.v) is var c && (b.k == "gt" ? c > 0 : b.k == "gte" ? c >= 0 : b.k == "lt" ? c < 0 : c <= 0));
            return d => f.Terms(ix, d).Any(In) ? 1 : null;
        }
        string text = Str(o?["query"] ?? value);
        var tokens = f.Text ? Analyze(ix, (string)f.Def["analyzer"], text) : [f.Canon(text)];
        int need = Str(o?["operator"])?.ToLowerInvariant() == "and" ? tokens.Count : Math.Max(1, MinimumShouldMatch(o?["minimum_should_match"], tokens.Count));
        return d =>
        {
            var terms = f.Terms(ix, d);
            int n = tokens.Count(terms.Contains);
            return n > 0 && n >= need ? n : null;
        };
    }

    /// <summary>A count ("2", "-1") or a percentage ("75%", "-25%") of the optional clauses.</summary>
    static int MinimumShouldMatch(JsonNode v, int count)
    {
        string s = Str(v)?.Trim();
        if (string.IsNullOrEmpty(s))
            return 1;
        int n = int.Parse(s.TrimEnd('%'), CultureInfo.InvariantCulture);
        if (s.EndsWith('%'))
            n = Math.Sign(n) * (count * Math.Abs(n) / 100);
        return n < 0 ? count + n : n;
    }

    static Func<Doc, double?> Bool(Index ix, JsonObject b)
    {
        List<Func<Doc, double?>> Clauses(string key) => (b[key] as JsonArray ?? (b[key] == null ? [] : [b[key].DeepClone()])).Select(x => Compile(ix, x)).ToList();
        var (must, filter, should, mustNot) = (Clauses("must"), Clauses("filter"), Clauses("should"), Clauses("must_not"));
        int minimum = b["minimum_should_match"] != null ? MinimumShouldMatch(b["minimum_should_match"], should.Count)
            : must.Count + filter.Count == 0 && should.Count > 0 ? 1 : 0;
        return d =>
        {
            var scores = must.Select(q => q(d)).ToList();
            if (scores.Contains(null) || filter.Any(q => q(d) == null) || mustNot.Any(q => q(d) != null))
                return null;
            var matched = should.Select(q => q(d)).Where(s => s != null).ToList();
            return matched.Count >= minimum ? scores.Concat(matched).Sum() : null;
        };
    }

    /// <summary>Whitespace-separated terms and quoted phrases; a trailing * makes a prefix; a leading unescaped name: searches that field alone.</summary>
    static Func<Doc, double?> QueryString(Index ix, JsonObject a)
    {
        bool and = Str(a["default_operator"])?.ToLowerInvariant() == "and";
        var fields = a["fields"] is JsonArray fa ? fa.Select(x => Field.Resolve(ix, Str(x).Split('^')[0])).ToList()
            : Leaves(ix.Properties, "").Select(n => Field.Resolve(ix, n)).Where(f => f.Type is "text" or "keyword" or "icu_collation_keyword").ToList();
        var clauses = new List<Func<Doc, bool>>();
        // Only bare terms, quoted phrases, trailing-* prefixes and field: prefixes are understood
        // here; Elasticsearch's query_string also parses AND, OR, NOT, + and -, parentheses,
        // ranges, fuzziness, inner wildcards and boosts, which this regex turns into plain terms.
        foreach (Match m in Regex.Matches(Str(a["query"]) ?? throw Bad("[query_string] requires a query"), @"(?:([^\s""\\:]+):)?(?:""((?:\\.|[^""\\])*)""|((?:\\.|[^\s""\\])+))"))
        {
            bool phrase = m.Groups[2].Success, prefix = !phrase && Regex.IsMatch(m.Groups[3].Value, @"(?<!\\)\*$");
            string term = Regex.Replace(phrase ? m.Groups[2].Value : prefix ? m.Groups[3].Value[..^1] : m.Groups[3].Value, @"\\(.)", "$1");
            var named = m.Groups[1].Success ? Field.Resolve(ix, m.Groups[1].Value) : null;
            var perField = (named != null ? [named] : fields).Select(f => Clause(ix, f, term, phrase, prefix, and)).Where(c => c != null).ToList();
            // An unknown named field matches nothing.
            if (perField.Count > 0 || named is { Def: null })
                clauses.Add(d => perField.Any(c => c(d)));
        }
        return d => clauses.Count(c => c(d)) is var n && n > 0 && (!and || n == clauses.Count) ? n : null;
    }

    static IEnumerable<string> Leaves(JsonObject props, string prefix) => props.SelectMany(kv => kv.Value?["properties"] is JsonObject inner
        ? Leaves(inner, prefix + kv.Key + ".")
        : (kv.Value?["fields"] as JsonObject ?? []).Select(s => prefix + kv.Key + "." + s.Key).Prepend(prefix + kv.Key));

    static Func<Doc, bool> Clause(Index ix, Field f, string term, bool phrase, bool prefix, bool and)
    {
        if (f.Def == null)
            return null;
        if (prefix)
        {
            string start = f.Text ? term.ToLowerInvariant() : term;
            return d => f.Terms(ix, d).Any(t => t.StartsWith(start, StringComparison.Ordinal));
        }
        if (!f.Text)
        {
            string value = f.Canon(term);
            return d => f.Terms(ix, d).Contains(value);
        }
        var tokens = Analyze(ix, (string)f.Def["analyzer"], term);
        if (tokens.Count == 0)
            return null;
        // A phrase must match consecutive tokens exactly here; Elasticsearch also honours
        // phrase_slop.
        if (phrase)
            return d => f.TokenLists(ix, d).Any(l => Enumerable.Range(0, Math.Max(0, l.Count - tokens.Count + 1)).Any(i => l.Skip(i).Take(tokens.Count).SequenceEqual(tokens)));
        return d => f.Terms(ix, d) is var terms && (and ? tokens.All(terms.Contains) : tokens.Any(terms.Contains));
    }
}
