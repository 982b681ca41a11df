/*
 * Checks a JSON instance against a subset of JSON Schema and collects readable error messages
 * rather than stopping at the first failure. TryValidate starts a recursive walk at path "$".
 * Validate applies the checks that fit the instance's JSON kind and recurses into object
 * properties, array items and anyOf branches, extending the path with ".name" or "[index]". Any
 * keyword outside the supported and annotation sets is itself reported as an error. anyOf branches
 * validate into scratch lists, and enum and const use a structural equality that compares numbers
 * as doubles.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuataLix.Services;

/// <summary>
/// A deliberately small JSON Schema validator covering the keywords tweak
/// authors actually use (type / object constraints / strings / numbers /
/// arrays / enum / const / anyOf). Unsupported keywords are reported as a
/// validation problem rather than silently ignored, because pretending to
/// validate a schema we don't fully understand is worse than refusing.
/// </summary>
internal static class JsonSchemaLite
{
    /// <summary>
    /// These sets compare ordinally, so keyword names are case-sensitive: "Type" or "Required"
    /// falls outside both sets and is reported as unsupported.
    /// </summary>
    private static readonly HashSet<string> SupportedKeywords = new(StringComparer.Ordinal)
    {
        "type", "properties", "required", "additionalProperties", "propertyNames", "anyOf",
        "enum", "const", "minimum", "maximum", "exclusiveMinimum", "exclusiveMaximum",
        "minLength", "maxLength", "pattern", "items", "minItems", "maxItems"
    };

    /// <summary>
    /// Annotations pass the keyword check but are never evaluated, so "format" is accepted without
    /// checking the string against any format.
    /// </summary>
    private static readonly HashSet<string> IgnorableAnnotations = new(StringComparer.Ordinal)
    {
        "$schema", "$id", "$comment", "title", "description", "default", "examples", "deprecated", "readOnly", "writeOnly", "format"
    };

    // pattern is author-controlled — a catastrophically backtracking regex
    // like ^(a+)+$ run against a long string could otherwise hang validation.
    private static readonly TimeSpan RegexMatchTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Errors is always a fresh list, and the result is true only when the whole walk added nothing
    /// to it; every message starts from the root path "$".
    /// </summary>
    public static bool TryValidate(JsonElement schema, JsonElement instance, out List<string> errors)
    {
        errors = new List<string>();
        Validate(schema, instance, "$", errors);
        return errors.Count == 0;
    }

    private static void Validate(JsonElement schema, JsonElement instance, string path, List<string> errors)
    {
        // A schema that is not a JSON object, such as true, false or an unset element, constrains
        // nothing and adds no errors.
        if (schema.ValueKind != JsonValueKind.Object) return;

        // Keyword, type, enum/const and anyOf checks run for every instance kind; the blocks below
        // only read keywords that fit the instance's kind, so minLength on a number has no effect.
        ValidateKnownKeywords(schema, path, errors);
        ValidateType(schema, instance, path, errors);
        ValidateEnumAndConst(schema, instance, path, errors);
        ValidateAnyOf(schema, instance, path, errors);

        if (instance.ValueKind == JsonValueKind.Object)
            ValidateObjectKeywords(schema, instance, path, errors);

        if (instance.ValueKind == JsonValueKind.String)
            ValidateStringKeywords(schema, instance, path, errors);

        if (instance.ValueKind == JsonValueKind.Number)
            ValidateNumberKeywords(schema, instance, path, errors);

        if (instance.ValueKind == JsonValueKind.Array)
            ValidateArrayKeywords(schema, instance, path, errors);
    }

    /// <summary>
    /// This runs at every level Validate reaches, including anyOf branches, so an unknown keyword
    /// inside a branch makes that branch fail.
    /// </summary>
    private static void ValidateKnownKeywords(JsonElement schema, string path, List<string> errors)
    {
        foreach (var property in schema.EnumerateObject())
        {
            if (SupportedKeywords.Contains(property.Name) || IgnorableAnnotations.Contains(property.Name))
                continue;
            errors.Add(path + ": schema keyword '" + property.Name + "' is not enforced by this launcher; refusing rather than validating partially");
        }
    }

    private static void ValidateType(JsonElement schema, JsonElement instance, string path, List<string> errors)
    {
        if (!schema.TryGetProperty("type", out var typeNode)) return;
        // type may be one string or an array. Non-string array entries are dropped, and an empty
        // result disables the check. Example: type ["string","null"] against 5 yields "expected
        // type string|null, got number".
        var types = typeNode.ValueKind == JsonValueKind.Array
            ? typeNode.EnumerateArray().Where(t => t.ValueKind == JsonValueKind.String).Select(t => t.GetString() ?? "").ToArray()
            : typeNode.ValueKind == JsonValueKind.String
                ? new[] { typeNode.GetString() ?? "" }
                : Array.Empty<string>();
        if (types.Length == 0) return;

        if (types.Any(type => MatchesType(type, instance))) return;
        errors.Add($"{path}: expected type {string.Join("|", types)}, got {DescribeKind(instance)}");
    }

    /// <summary>
    /// For "integer", 2.0 passes because Math.Floor(2.0) equals 2.0, while 3.5 fails; a non-finite
    /// value never passes.
    /// </summary>
    private static bool MatchesType(string type, JsonElement instance) => type switch
    {
        "object" => instance.ValueKind == JsonValueKind.Object,
        "array" => instance.ValueKind == JsonValueKind.Array,
        "string" => instance.ValueKind == JsonValueKind.String,
        "boolean" => instance.ValueKind is JsonValueKind.True or JsonValueKind.False,
        "null" => instance.ValueKind == JsonValueKind.Null,
        "number" => instance.ValueKind == JsonValueKind.Number,
        "integer" => instance.ValueKind == JsonValueKind.Number && instance.TryGetDouble(out var d) && double.IsFinite(d) && Math.Floor(d) == d,
        // A type this validator does not know is refused rather than passed unchecked.
        _ => false,
    };

    private static void ValidateEnumAndConst(JsonElement schema, JsonElement instance, string path, List<string> errors)
    {
        // enum takes effect only when it is an array; any other value is ignored. Matching uses
        // JsonDeepEquals, so 1 and 1.0 count as the same enum value.
        if (schema.TryGetProperty("enum", out var enumValues) && enumValues.ValueKind == JsonValueKind.Array)
        {
            bool match = enumValues.EnumerateArray().Any(candidate => JsonDeepEquals(candidate, instance));
            if (!match) errors.Add(path + ": value is not one of the allowed enum values");
        }
        // const is checked whenever it is present, whatever its JSON kind.
        if (schema.TryGetProperty("const", out var constValue) && !JsonDeepEquals(constValue, instance))
            errors.Add(path + ": value does not equal the required const");
    }

    private static void ValidateAnyOf(JsonElement schema, JsonElement instance, string path, List<string> errors)
    {
        if (!schema.TryGetProperty("anyOf", out var choices)) return;
        if (choices.ValueKind != JsonValueKind.Array)
        {
            errors.Add($"{path}: malformed schema — 'anyOf' must be an array, got {choices.ValueKind}");
            return;
        }
        if (choices.GetArrayLength() == 0)
        {
            errors.Add(path + ": malformed schema — 'anyOf' must be a non-empty array");
            return;
        }
        // Each branch writes to its own scratch list, so a failing branch never reaches errors
        // directly; the first branch with no errors ends the check with success.
        var branchErrors = new List<string>();
        foreach (var choice in choices.EnumerateArray())
        {
            var attempt = new List<string>();
            Validate(choice, instance, path, attempt);
            if (attempt.Count == 0) return;
            branchErrors.Add("(" + string.Join(", ", attempt) + ")");
        }
        // When every branch has failed, one combined error lists each branch's messages in
        // parentheses, separated by " | ".
        errors.Add($"{path}: matches none of the {branchErrors.Count} allowed shapes — {string.Join(" | ", branchErrors)}");
    }

    private static void ValidateObjectKeywords(JsonElement schema, JsonElement instance, string path, List<string> errors)
    {
        // The properties map is used only when it is an object; otherwise every instance property
        // is treated as additional.
        JsonElement? properties = schema.TryGetProperty("properties", out var propsNode) && propsNode.ValueKind == JsonValueKind.Object ? propsNode : null;

        if (schema.TryGetProperty("required", out var requiredNode) && requiredNode.ValueKind == JsonValueKind.Array)
        {
            foreach (var requiredName in requiredNode.EnumerateArray())
            {
                var name = requiredName.ValueKind == JsonValueKind.String ? requiredName.GetString() : null;
                // Non-string or empty required entries are skipped rather than reported.
                if (string.IsNullOrEmpty(name)) continue;
                if (!instance.TryGetProperty(name, out _))
                    errors.Add($"{path}: missing required property '{name}'");
            }
        }

        JsonElement? propertyNamesSchema = schema.TryGetProperty("propertyNames", out var pnNode) && pnNode.ValueKind == JsonValueKind.Object ? pnNode : null;
        // When additionalProperties is absent, additionalNode stays default with ValueKind
        // Undefined, so extra properties are allowed unchecked. Only a literal false forbids them,
        // and only an object schema validates them.
        schema.TryGetProperty("additionalProperties", out var additionalNode);
        bool additionalForbidden = additionalNode.ValueKind == JsonValueKind.False;
        JsonElement? additionalSchema = additionalNode.ValueKind == JsonValueKind.Object ? additionalNode : null;

        foreach (var property in instance.EnumerateObject())
        {
            if (propertyNamesSchema.HasValue)
                ValidateAsString(propertyNamesSchema.Value, property.Name, $"{path}: property name '{property.Name}'", errors);

            // A property named in properties is validated by its subschema and skips the
            // additionalProperties handling. Example: path "$" and property "size" give the child
            // path "$.size".
            if (properties.HasValue && properties.Value.TryGetProperty(property.Name, out var subschema))
            {
                Validate(subschema, property.Value, path + "." + property.Name, errors);
                continue;
            }
            if (additionalForbidden)
                errors.Add(path + ": property '" + property.Name + "' is not allowed (additionalProperties: false)");
            else if (additionalSchema.HasValue)
                Validate(additionalSchema.Value, property.Value, path + "." + property.Name, errors);
        }
    }

    /// <summary>
    /// Serializing the name to a JSON string literal and parsing it yields a string JsonElement, so
    /// the ordinary string checks can run on it.
    /// </summary>
    private static void ValidateAsString(JsonElement schema, string value, string path, List<string> errors)
    {
        // propertyNames applies to every property name as though it were a string
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(value));
        // Validate must finish before the using disposes doc, because RootElement cannot be used
        // after that; only message strings are kept.
        Validate(schema, doc.RootElement, path, errors);
    }

    private static void ValidateStringKeywords(JsonElement schema, JsonElement instance, string path, List<string> errors)
    {
        // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
        // counts as 2.
        var value = instance.GetString() ?? string.Empty;
        // A bound that is not an integer fitting in Int32, such as 2.5, is ignored rather than
        // reported.
        if (schema.TryGetProperty("minLength", out var minLength) && minLength.TryGetInt32(out var min) && value.Length < min)
            errors.Add($"{path}: string shorter than minLength {min}");
        if (schema.TryGetProperty("maxLength", out var maxLength) && maxLength.TryGetInt32(out var max) && value.Length > max)
            errors.Add($"{path}: string longer than maxLength {max}");
        if (schema.TryGetProperty("pattern", out var patternNode) && patternNode.ValueKind == JsonValueKind.String)
        {
            var pattern = patternNode.GetString() ?? string.Empty;
            try
            {
                // Regex.IsMatch searches anywhere in the string, so the unanchored pattern "ab"
                // accepts "xaby"; a full match needs ^ and $ in the pattern.
                if (!Regex.IsMatch(value, pattern, RegexOptions.None, RegexMatchTimeout))
                    errors.Add(path + ": string does not match pattern " + pattern);
            }
            catch (ArgumentException)
            {
                // A pattern that fails to parse becomes an error instead of an exception escaping
                // validation.
                errors.Add(path + ": pattern " + pattern + " is not a valid regular expression");
            }
            catch (RegexMatchTimeoutException)
            {
                errors.Add(path + ": pattern " + pattern + " timed out while matching");
            }
        }
    }

    private static void ValidateNumberKeywords(JsonElement schema, JsonElement instance, string path, List<string> errors)
    {
        // Numbers that do not convert to double skip all bounds. Every comparison is done on
        // doubles. Example: exclusiveMinimum 0 rejects 0 but accepts 0.1, while minimum 0 accepts
        // 0.
        if (!instance.TryGetDouble(out var number)) return;
        if (schema.TryGetProperty("minimum", out var minimum) && minimum.TryGetDouble(out var min) && number < min)
            errors.Add($"{path}: {number} is below minimum {min}");
        if (schema.TryGetProperty("maximum", out var maximum) && maximum.TryGetDouble(out var max) && number > max)
            errors.Add($"{path}: {number} is above maximum {max}");
        if (schema.TryGetProperty("exclusiveMinimum", out var exMin) && exMin.TryGetDouble(out var emin) && number <= emin)
            errors.Add($"{path}: {number} is not above exclusiveMinimum {emin}");
        if (schema.TryGetProperty("exclusiveMaximum", out var exMax) && exMax.TryGetDouble(out var emax) && number >= emax)
            errors.Add($"{path}: {number} is not below exclusiveMaximum {emax}");
    }

    private static void ValidateArrayKeywords(JsonElement schema, JsonElement instance, string path, List<string> errors)
    {
        var length = instance.GetArrayLength();
        if (schema.TryGetProperty("minItems", out var minItems) && minItems.TryGetInt32(out var min) && length < min)
            errors.Add($"{path}: array has fewer than minItems {min}");
        if (schema.TryGetProperty("maxItems", out var maxItems) && maxItems.TryGetInt32(out var max) && length > max)
            errors.Add($"{path}: array has more than maxItems {max}");
        // Only the single-schema form of items is applied, and each element gets an indexed path
        // such as "$.list[2]"; an array-valued items is skipped.
        if (schema.TryGetProperty("items", out var itemSchema) && itemSchema.ValueKind == JsonValueKind.Object)
        {
            int index = 0;
            foreach (var item in instance.EnumerateArray())
            {
                Validate(itemSchema, item, $"{path}[{index}]", errors);
                index++;
            }
        }
    }

    private static bool JsonDeepEquals(JsonElement a, JsonElement b)
    {
        if (a.ValueKind != b.ValueKind)
        {
            // numeric equality ignores the int/double distinction
            if (!(a.ValueKind == JsonValueKind.Number && b.ValueKind == JsonValueKind.Number)) return false;
        }
        // From here on, both elements have the same kind.
        switch (a.ValueKind)
        {
            case JsonValueKind.String: return a.GetString() == b.GetString();
            // Numbers compare as doubles, so 1, 1.0 and 1e0 are equal.
            case JsonValueKind.Number: return a.TryGetDouble(out var x) && b.TryGetDouble(out var y) && x.Equals(y);
            // The kinds already match, so a True, False or Null pair is equal with no further
            // check.
            case JsonValueKind.True:
            case JsonValueKind.False:
            case JsonValueKind.Null:
                return true;
            case JsonValueKind.Array:
                // Arrays compare element by element, in order, after an equal-length check, so
                // [1,2] differs from [2,1].
                if (a.GetArrayLength() != b.GetArrayLength()) return false;
                using (var ea = a.EnumerateArray())
                using (var eb = b.EnumerateArray())
                {
                    while (ea.MoveNext() && eb.MoveNext())
                        if (!JsonDeepEquals(ea.Current, eb.Current)) return false;
                }
                return true;
            // Objects ignore property order. Each property of a must exist in b with an equal
            // value, and the counts must then match so that b has no extra properties.
            case JsonValueKind.Object:
                int count = 0;
                foreach (var property in a.EnumerateObject())
                {
                    count++;
                    if (!b.TryGetProperty(property.Name, out var other) || !JsonDeepEquals(property.Value, other)) return false;
                }
                int otherCount = 0;
                foreach (var _ in b.EnumerateObject()) otherCount++;
                return count == otherCount;
            // Undefined and any other remaining kind never compare equal.
            default: return false;
        }
    }

    /// <summary>
    /// Returns the kind name used in type errors, such as "number" or "null", folding True and
    /// False into "boolean".
    /// </summary>
    private static string DescribeKind(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.True or JsonValueKind.False => "boolean",
        JsonValueKind.Undefined => "undefined",
        _ => e.ValueKind.ToString().ToLowerInvariant(),
    };
}
