using Endroid.QrCode;
using Endroid.QrCode.Color;
using Endroid.QrCode.Encoding;
using Endroid.QrCode.ErrorCorrectionLevel;
using Endroid.QrCode.RoundBlockSizeMode;
using Endroid.QrCode.Writer;
using Pchp.Core;
using Pchp.Core.Utilities;
using static Pchp.Core.Operators;
using Library = Pchp.Library;

[PhpType(@"HealthDataQrCode", @"src/HealthDataQrCode.php")]
public partial class HealthDataQrCode
{
    /// <summary>
    /// Runtime context passed to every library call below.
    /// </summary>
    protected readonly Context ctx;

    /// <summary>
    /// Binds to whatever context is current when the object is built without one.
    /// </summary>
    [PhpHidden]
    public HealthDataQrCode()
        : this(ContextExtensions.CurrentContext)
    { }
    public HealthDataQrCode(Context ctx)
    {
        this.ctx = ctx;
    }

    /// <summary>
    /// Concatenates, for each single-byte character, its code minus 45 as a zero-padded two-digit
    /// number, so the output is twice the input length whenever each result stays in 0..99.
    /// </summary>
    private string _getBase10format(PhpValue id)
    {
        PassValue(ref id);
        string convertId = "";
        PhpValue character;
        var number = PhpNumber.Default;
        var source = Library.Strings.str_split(this.ctx, Convert.ToPhpString(id, this.ctx), 1);
        using (var enumerator = source.GetForeachEnumerator(false))
        {
            while (enumerator.MoveNext())
            {
                character = enumerator.CurrentValue.GetValue();
                // Example: 'A' is 65, so the value is 20; '.' is 46, so the value is 1.
                number = ((long)Library.Strings.ord(Convert.ToPhpString(character, this.ctx)) - 45L);
                // Single digits get a leading zero so every character takes exactly two digits;
                // for example 1 is written as "01", which keeps the pairs aligned for _revertText.
                if ((number < (PhpNumber)10L))
                {
                    convertId = convertId + "0" + number.ToString();
                }
                else
                {
                    convertId += number.ToString();
                }
            }
        }
        return convertId;
    }
    /// <summary>
    /// Inverse of _getBase10format: reads the text two digits at a time, adds 45 to each pair and
    /// appends the resulting character.
    /// </summary>
    private PhpString _revertText(PhpValue text)
    {
        PassValue(ref text);
        PhpString result;
        var i = PhpNumber.Default;
        result = (PhpString)("");
        i = (PhpNumber)(0L);
        {
            // The index advances by two, so each iteration consumes one digit pair.
            while (i < (PhpNumber)Library.StringsCore.strlen(Convert.ToPhpString(text, this.ctx)))
            {
                var pair_blob = new PhpString.Blob(2);
                pair_blob.Add(GetItemValue(text, (PhpValue)i, false), ctx);
                pair_blob.Add(GetItemValue(text, (PhpValue)(i + 1L).Long, false), ctx);
                var pair = new PhpString(pair_blob);
                var result_blob = new PhpString.Blob(2);
                result_blob.Add(result);
                // Example: the pair "20" gives 20 + 45 = 65, which is 'A'.
                result_blob.Add(Library.Strings.chr(checked((int)(long)PhpNumber.Add(pair.ToLong(), 45L))));
                result = new PhpString(result_blob);
                i += 2L;
            }
        }
        return result;
    }
    public virtual PhpValue convertSHCSToToken(PhpValue base_64_arr)
    {
        PassValue(ref base_64_arr);
        var len = Library.Variables.count(base_64_arr);
        var finaltoken = (PhpString)("");
        var count = 0L;
        while ((count < len))
        {
            var prefix = "shcs://";
            PhpValue new_token;
            {
                var parts = Library.Strings.explode(prefix, GetItemValue(base_64_arr, (PhpValue)count, false).AsString(ctx), int.MaxValue);
                new_token = GetItemValue(parts != null ? (PhpValue)parts : PhpValue.False, (PhpValue)1L, false).GetValue();
            }
            new_token = new_token.DeepCopy();
            // With several entries, each one also carries a part/total header, so the value taken
            // above is replaced.
            if ((len > 1L))
            {
                {
                    var chunks = Library.PCRE.preg_split("/shcs:\\/\\/\\d\\/\\d\\//", GetItemValue(base_64_arr, (PhpValue)count, false).AsString(ctx), -1, 0);
                    new_token = GetItemValue(chunks != null ? (PhpValue)chunks : PhpValue.False, (PhpValue)1L, false).GetValue();
                }
                new_token = new_token.DeepCopy();
            }
            var finaltoken_blob = new PhpString.Blob(2);
            finaltoken_blob.Add(finaltoken);
            finaltoken_blob.Add(this._revertText(new_token));
            finaltoken = new PhpString(finaltoken_blob);
            count += 1;
        }
        return (PhpValue)new PhpString(finaltoken);
    }
    /// <summary>
    /// Standard base64, then URL-safe characters and no padding; for example "a" encodes to "YQ=="
    /// and is returned as "YQ".
    /// </summary>
    public virtual PhpValue base64UrlEncode(PhpValue data)
    {
        PassValue(ref data);
        var b64 = Library.Web.base64_encode(this.ctx, Convert.ToPhpString(data, this.ctx));
        PhpValue b64_1;
        if (b64 == null)
            b64_1 = PhpValue.False;
        else
        {
            b64_1 = (PhpValue)b64;
        }
        return (PhpValue)(Library.Strings.rtrim(Library.Strings.strtr(b64_1.AsString(this.ctx), "+/", "-_"), "="));
    }
    public virtual PhpValue convertTokenToDecimalArray(PhpValue id)
    {
        PassValue(ref id);
        var token_longbytes = 1194L;
        var decimal_token = _getBase10format(id);
        // Number of chunks; for example 2500 digits gives ceil(2500 / 1194) = 3.
        var len = Library.PhpMath.ceil((double)Library.StringsCore.strlen((PhpString)decimal_token) / token_longbytes);
        var result = PhpArray.NewEmpty();
        // The single-entry form is built first and is discarded below when more than one chunk is
        // needed.
        Library.Standard.Arrays.array_push(EnsureArray(ref result), (PhpValue)string.Concat("shcs://", decimal_token));
        if ((len > 1d))
        {
            result = PhpArray.NewEmpty();
            {
                var a = PhpNumber.Default;
                var start = PhpNumber.Default;
                var end = PhpNumber.Default;
                a = (PhpNumber)0L;
                while ((a < (PhpNumber)len))
                {
                    start = a * token_longbytes;
                    // The last chunk is capped at the string length; with 2500 digits the chunks
                    // span 0–1194, 1194–2388 and 2388–2500, which is 112 digits.
                    end = ((a + 1L) * token_longbytes > (long)Library.StringsCore.strlen((PhpString)decimal_token))
                        ? (PhpNumber)(long)Library.StringsCore.strlen((PhpString)decimal_token)
                        : (a + 1L) * token_longbytes;
                    var chunk = Library.Strings.substr((PhpString)decimal_token, checked((int)(long)start), checked((int)(long)(end - start)));
                    var line = new PhpString.Blob(6);
                    line.Add("shcs://");
                    line.Add((a + 1L).ToString());
                    line.Add("/");
                    line.Add(Convert.ToString(len));
                    line.Add("/");
                    line.Add(PhpString.IsNull(chunk) ? PhpValue.False : (PhpValue)chunk, ctx);
                    Library.Standard.Arrays.array_push(EnsureArray(ref result), (PhpValue)new PhpString(line));
                    a += 1L;
                }
            }
        }
        return (PhpValue)result.DeepCopy();
    }
    /// <summary>
    /// Renders data as a 200-pixel QR code with UTF-8 encoding, low error correction, no margin,
    /// and black modules on a white background, then saves the PNG to file_path and returns null.
    /// </summary>
    public virtual PhpValue generateQrCode(PhpValue data, PhpValue file_path)
    {
        PassValue(ref data);
        PassValue(ref file_path);
        ctx.ExpectTypeDeclared<PngWriter>();
        var pw = new PngWriter(ctx);
        ctx.ExpectTypeDeclared<QrCode>();
        ctx.ExpectTypeDeclared<Encoding>();
        ctx.ExpectTypeDeclared<ErrorCorrectionLevelLow>();
        ctx.ExpectTypeDeclared<RoundBlockSizeModeMargin>();
        ctx.ExpectTypeDeclared<Color>();
        var qr = QrCode.create(ctx, StrictConvert.ToPhpString(data, this.ctx)).setEncoding(new Encoding(ctx, (PhpString)"UTF-8")).setErrorCorrectionLevel(new ErrorCorrectionLevelLow(ctx)).setSize(200L).setMargin(0L).setRoundBlockSizeMode(new RoundBlockSizeModeMargin(ctx)).setForegroundColor(new Color(ctx, 0L, 0L, 0L, 0L)).setBackgroundColor(new Color(ctx, 255L, 255L, 255L, 0L));
        // Save it to a file
        var result = pw.write(qr, null, null, PhpArray.Empty);
        result.saveToFile(StrictConvert.ToPhpString(file_path, this.ctx));
        return PhpValue.Null;
    }
    /// <summary>
    /// Encodes data as digits, splits them into pem:/ entries of up to 2000 digits, writes each
    /// entry to its own PNG under file_path, and returns the file names in part order.
    /// </summary>
    public virtual PhpValue generatePrivateKeyQRCode(PhpValue data, PhpValue file_path)
    {
        PassValue(ref data);
        PassValue(ref file_path);
        var len = 2000L;
        var convert_data = _getBase10format(data);
        var data_len = Library.PhpMath.ceil((double)Library.StringsCore.strlen((PhpString)convert_data) / len);
        var data_array = PhpArray.NewEmpty();
        var qr_code_array = PhpArray.NewEmpty();
        // A single "pem:/digits" entry is used when the digits fit in one chunk; it is replaced
        // below otherwise.
        Library.Standard.Arrays.array_push(EnsureArray(ref data_array), (PhpValue)string.Concat("pem:/", convert_data));

        var a = PhpNumber.Default;
        // Example: 4500 digits give ceil(4500 / 2000) = 3 entries of 2000, 2000 and 500 digits,
        // with headers "pem:/1/3/" through "pem:/3/3/".
        if ((data_len > 1d))
        {
            data_array = PhpArray.NewEmpty();
            {
                var start = PhpNumber.Default;
                var end = PhpNumber.Default;
                a = (PhpNumber)0L;
                while ((a < (PhpNumber)data_len))
                {
                    start = a * len;
                    end = ((a + 1L) * len > (long)Library.StringsCore.strlen((PhpString)convert_data))
                        ? (PhpNumber)(long)Library.StringsCore.strlen((PhpString)convert_data)
                        : (a + 1L) * len;
                    var chunk = Library.Strings.substr((PhpString)convert_data, checked((int)(long)start), checked((int)(long)(end - start)));
                    var line = new PhpString.Blob(6);
                    line.Add("pem:/");
                    line.Add((a + 1L).ToString());
                    line.Add("/");
                    line.Add(Convert.ToString(data_len));
                    line.Add("/");
                    line.Add(PhpString.IsNull(chunk) ? PhpValue.False : (PhpValue)chunk, ctx);
                    Library.Standard.Arrays.array_push(EnsureArray(ref data_array), (PhpValue)new PhpString(line));
                    a += 1L;
                }
            }
        }

        // The counter is reused for file numbering and restarts at zero, so file names are 0-based
        // while part headers are 1-based.
        a = (PhpNumber)0L;
        while (a.Long < Library.Variables.count((PhpValue)data_array))
        {
            var file_name = new PhpString.Blob(4);
            file_name.Add(file_path, ctx);
            file_name.Add("/private-key-");
            // Example: the third part goes to "<file_path>/private-key-2.png".
            file_name.Add(Convert.ToString(a.Long));
            file_name.Add(".png");
            var png_file_name = new PhpString(file_name);
            Library.Standard.Arrays.array_push(EnsureArray(ref qr_code_array), (PhpValue)png_file_name);
            // Each QR image is written to disk during this loop, overwriting any existing file
            // with the same name.
            generateQrCode(data_array[(IntStringKey)a.Long], (PhpValue)png_file_name);
            a += 1L;
        }

        return (PhpValue)qr_code_array.DeepCopy();
    }
}
