using Pchp.Core;

public class QrCodeTests
{
    readonly HealthDataQrCode qrCode = new HealthDataQrCode(new Context());

    internal static string[] Strings(PhpValue array) => array.ToArray().Select(item => item.Value.ToString(null)).ToArray();

    [Fact]
    public void TokenBecomesShcsDigitsSplitPast1194()
    {
        // Each character becomes its code minus 45 as two digits: 'a' 97 gives 52, '.' 46 gives
        // 01, '-' 45 gives 00, '_' 95 gives 50.
        Assert.Equal(["shcs://525354015556570050"], Strings(qrCode.convertTokenToDecimalArray("abc.def-_")));

        var parts = Strings(qrCode.convertTokenToDecimalArray(new string('z', 600)));
        Assert.Equal(2, parts.Length);
        Assert.Equal("shcs://1/2/" + string.Concat(Enumerable.Repeat("77", 597)), parts[0]);
        Assert.Equal("shcs://2/2/" + string.Concat(Enumerable.Repeat("77", 3)), parts[1]);
    }

    [Fact]
    public void ShcsGivesTheTokenBack()
    {
        Assert.Equal("abc.def-_", qrCode.convertSHCSToToken(new PhpArray(1) { { (IntStringKey)0, "shcs://525354015556570050" } }).ToString(null));

        var token = string.Concat(Enumerable.Repeat("eyJhbGciOi.JSUzI1-NiIs_", 60));
        Assert.Equal(token, qrCode.convertSHCSToToken(qrCode.convertTokenToDecimalArray(token)).ToString(null));
    }

    [Fact]
    public void Base64UrlEncodeHasNoPlusSlashOrPadding()
    {
        // Seven bytes give "Pz8/Pz8+Pw==" in plain base64. Here '/' becomes '_', '+' becomes '-',
        // and the padding is dropped.
        Assert.Equal("Pz8_Pz8-Pw", qrCode.base64UrlEncode("?????>?").ToString(null));
    }

    [Fact]
    public void QrCodesAreWrittenAsPngFiles()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        qrCode.generateQrCode("shcs://525354", folder + "/code.png");
        AssertPng(folder + "/code.png");

        // A 1500-character key is split into two images named private-key-{index}.png in the given
        // folder.
        var names = Strings(qrCode.generatePrivateKeyQRCode(new string('k', 1500), folder));
        Assert.Equal([folder + "/private-key-0.png", folder + "/private-key-1.png"], names);
        Array.ForEach(names, AssertPng);
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Compares the first four bytes with the start of the PNG signature: 0x89 followed by "PNG".
    /// </summary>
    internal static void AssertPng(string path) => Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(path)[..4]);
}
