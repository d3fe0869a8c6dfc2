// Stand-in for PeachPie's PHP library (Pchp.Library), which NuGet does not serve: the PHP functions that src/ calls,
// done by .NET: RSA keys, files and folders, JSON, strings, raw DEFLATE, base64, regular expressions, SPL exceptions.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Pchp.Core;

namespace Pchp.Library
{
    // Keys are RSA (private_key_type 0), the one type that the callers ask for.
    public static class OpenSSL
    {
        public static RSA openssl_pkey_new(PhpArray config) => RSA.Create((int)(long)config.GetItemValue(new IntStringKey("private_key_bits")).Object);

        public static bool openssl_pkey_export(RSA key, PhpAlias output)
        {
            output.Value = key.ExportPkcs8PrivateKeyPem() + "\n";
            return true;
        }

        public static PhpArray openssl_pkey_get_details(RSA key) => new(1) { { new IntStringKey("key"), key.ExportSubjectPublicKeyInfoPem() + "\n" } };
    }

    public static class PhpPath
    {
        public static bool file_exists(Context ctx, string path) => File.Exists(path) || Directory.Exists(path);

        /// <summary>
        /// dirname("name") gives "" here, where PHP gives ".".
        /// </summary>
        public static string dirname(string path) => Path.GetDirectoryName(path);

        public static long file_put_contents(Context ctx, string path, PhpValue data)
        {
            var bytes = Pchp.Core.Convert.ToPhpString(data, ctx).ToBytes(ctx);
            // A failed write throws here, where PHP returns false.
            File.WriteAllBytes(path, bytes);
            return bytes.Length;
        }
    }

    public static class PhpDirectory
    {
        // Parents are made too, as with recursive = true, which every caller passes.
        public static bool mkdir(Context ctx, string path, int mode, bool recursive, object context)
        {
            // An existing folder still gives true here; PHP warns and returns false.
            Directory.CreateDirectory(path, (UnixFileMode)mode);
            return true;
        }
    }

    // JSON objects decode to arrays with string keys; an array keyed 0..n-1 encodes as a list.
    public static class JsonSerialization
    {
        public static PhpValue json_decode(Context ctx, PhpString json)
        {
            try
            {
                using var document = JsonDocument.Parse(json.ToBytes(ctx));
                return Decode(document.RootElement);
            }
            catch (JsonException)
            {
                return PhpValue.Null;
            }
        }

        static PhpValue Decode(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.Object => e.EnumerateObject().Aggregate(new PhpArray(), (array, p) => { array[new IntStringKey(p.Name)] = Decode(p.Value); return array; }),
            JsonValueKind.Array => new PhpArray(e.EnumerateArray().Select(Decode)),
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.TryGetInt64(out var l) ? (PhpValue)l : e.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => PhpValue.Null,
        };

        public static string json_encode(Context ctx, PhpValue value, int flags = 0, long depth = 512)
        {
            var output = new MemoryStream();
            using (var writer = new Utf8JsonWriter(output, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                Encode(writer, value, ctx);
            return Encoding.UTF8.GetString(output.ToArray());
        }

        static void Encode(Utf8JsonWriter writer, PhpValue value, Context ctx)
        {
            switch (value.GetValue().Object)
            {
                case null: writer.WriteNullValue(); break;
                case bool b: writer.WriteBooleanValue(b); break;
                case long l: writer.WriteNumberValue(l); break;
                case double d: writer.WriteNumberValue(d); break;
                case PhpArray array when array.Select((item, i) => item.Key == (IntStringKey)i).All(isNext => isNext):
                    writer.WriteStartArray();
                    foreach (var item in array) Encode(writer, item.Value, ctx);
                    writer.WriteEndArray();
                    break;
                case PhpArray array:
                    writer.WriteStartObject();
                    foreach (var item in array)
                    {
                        writer.WritePropertyName(item.Key.ToString());
                        Encode(writer, item.Value, ctx);
                    }
                    writer.WriteEndObject();
                    break;
                default: writer.WriteStringValue(value.ToString(ctx)); break;
            }
        }
    }

    public static class Strings
    {
        public static bool str_contains(string haystack, string needle) => haystack.Contains(needle, StringComparison.Ordinal);

        public static string strtolower(string str) => str.ToLowerInvariant();

        public static PhpArray str_split(Context ctx, PhpString str, int length) => new(str.ToBytes(ctx).Chunk(length).Select(chunk => (PhpValue)new PhpString(chunk)));

        public static int ord(PhpString str) => str.Length == 0 ? 0 : str.ToBytes(null)[0];

        public static PhpString chr(int code) => new([(byte)code]);

        public static PhpArray explode(string separator, string str, int limit) => new(str.Split(separator, limit).Select(part => (PhpValue)part));

        /// <summary>
        /// Each character here counts alone, while PHP reads "a..b" in the list as a range.
        /// </summary>
        public static string rtrim(string str, string characters) => str.TrimEnd(characters.ToCharArray());

        public static string strtr(string str, string from, string to) =>
            string.Concat(str.Select(c => from.IndexOf(c, 0, Math.Min(from.Length, to.Length)) is var i and >= 0 ? to[i] : c));

        public static PhpString substr(PhpString str, int offset, int length) => str.Substring(offset, length);
    }

    public static class StringsCore
    {
        public static int strlen(PhpString str) => str.Length;
    }

    public static class Variables
    {
        public static long count(PhpValue value) => value.ToArray().Count;
    }

    public static class Zlib
    {
        // Raw DEFLATE, level -1 being zlib's default.
        public static PhpString gzdeflate(byte[] data, int level)
        {
            var output = new MemoryStream();
            using (var deflate = new DeflateStream(output, new ZLibCompressionOptions { CompressionLevel = level }))
                deflate.Write(data);
            return new PhpString(output.ToArray());
        }
    }

    public static class Web
    {
        public static string base64_encode(Context ctx, PhpString data) => System.Convert.ToBase64String(data.ToBytes(ctx));
    }

    // As in PHP, the pattern stands between delimiters; a letter, digit or backslash is none, and the call fails.
    public static class PCRE
    {
        public static PhpArray preg_split(string pattern, string subject, int limit, int flags)
        {
            // Modifiers after the closing delimiter are dropped. A paired delimiter such as '{'
            // gives null, where PHP accepts it.
            var end = pattern.Length > 0 && !char.IsLetterOrDigit(pattern[0]) && pattern[0] != '\\' ? pattern.LastIndexOf(pattern[0]) : 0;
            // Flags are ignored, and groups captured by the pattern come back among the parts,
            // which PHP does only with PREG_SPLIT_DELIM_CAPTURE. A failure gives null where PHP
            // gives false.
            return end == 0 ? null : new(new Regex(pattern[1..end]).Split(subject, limit > 0 ? limit : int.MaxValue).Select(part => (PhpValue)part));
        }
    }

    public static class PhpMath
    {
        public static double ceil(double value) => Math.Ceiling(value);
    }
}

namespace Pchp.Library.Standard
{
    public static class Arrays
    {
        public static long array_push(PhpArray array, params PhpValue[] values)
        {
            foreach (var value in values) array.Append(value);
            return array.Count;
        }
    }
}

namespace Pchp.Library.Spl
{
    public interface Throwable { }

    public class Exception : System.Exception, Throwable
    {
        /// <summary>
        /// The code is dropped.
        /// </summary>
        public Exception(string message, long code, Throwable previous) : base(message, previous as System.Exception) { }

        public string getMessage() => Message;
    }
}
