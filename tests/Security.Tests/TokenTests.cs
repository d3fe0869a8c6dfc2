/*
 * Checks the three tokens that HealthDataToken makes by reading them back with other code. .NET
 * recomputes the HMAC, verifies the RSA signature and inflates the DEFLATE payload, and the Jose
 * library decrypts the JWE. The constructor makes a fresh 2048-bit RSA key pair for each test
 * through the same openssl functions, called by name on the context. The private PEM signs the JWS
 * and opens the JWE; the public PEM verifies the JWS and encrypts the JWE. The context starts
 * without fhir_qr_config, so the PEM token test can check the missing-secret error before it sets
 * a secret.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pchp.Core;
using Pchp.Library;

public class TokenTests
{
    readonly Context ctx = new Context();
    readonly HealthDataToken token;
    readonly string privateKey, publicKey;

    public TokenTests()
    {
        token = new HealthDataToken(ctx);
        var key = PhpValue.FromClass(OpenSSL.openssl_pkey_new(new PhpArray(2) { { new IntStringKey("private_key_bits"), 2048L }, { new IntStringKey("private_key_type"), 0L } }));
        // openssl_pkey_export takes its output by reference, so the PEM is read back from this
        // alias after the call.
        var exported = new PhpAlias(PhpValue.Null);
        ctx.Call("openssl_pkey_export", key, PhpValue.Create(exported));
        privateKey = exported.Value.ToString(ctx);
        publicKey = ctx.Call("openssl_pkey_get_details", key).ToArray().GetItemValue(new IntStringKey("key")).ToString(ctx);
    }

    /// <summary>
    /// Decodes one base64url segment of a token and parses it as JSON.
    /// </summary>
    static JsonElement Json(string part) => JsonDocument.Parse(Jose.Base64Url.Decode(part)).RootElement;

    [Fact]
    public void PemTokenIsHs256SignedWithTheClaims()
    {
        // The fresh context has no JWT_SECRET, so making the PEM token fails before anything is
        // signed.
        Assert.Equal("JWT secret is not set", Assert.Throws<Pchp.Library.Spl.Exception>(() => token.createPEMToken("key data", "p-1")).Message);
        ctx.Globals[new IntStringKey("fhir_qr_config")] = new PhpArray(1) { { new IntStringKey("JWT_SECRET"), "set key" } };
        var jwt = ((Sop.JWX.JWT.JWT)token.createPEMToken("key data", "p-1").Object).token();
        var parts = jwt.Split('.');
        // The signature must equal HMAC-SHA256, keyed by the secret, over the ASCII of
        // "header.payload", in base64url.
        Assert.Equal(parts[2], Jose.Base64Url.Encode(HMACSHA256.HashData("set key"u8, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]))));
        Assert.Equal("{\"alg\":\"HS256\",\"zip\":\"DEF\"}", Encoding.UTF8.GetString(Jose.Base64Url.Decode(parts[0])));
        // The claims segment is parsed as plain JSON.
        var claims = Json(parts[1]);
        Assert.Equal("Obtera QR Code Generator", claims.GetProperty("iss").GetString());
        Assert.Equal("Private Key", claims.GetProperty("sub").GetString());
        Assert.Equal("[\"Patient:p-1\"]", claims.GetProperty("aud").GetRawText());
        // iat must be a Unix time from the last minute, so the test tolerates a slow run.
        Assert.InRange(claims.GetProperty("iat").GetInt64() - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), -60, 0);
        Assert.Equal(claims.GetProperty("iat").GetInt64(), claims.GetProperty("nbf").GetInt64());
        Assert.True(Guid.TryParse(claims.GetProperty("jti").GetString(), out _));
        Assert.Equal("key data", claims.GetProperty("data").GetString());
    }

    [Fact]
    public void JwsTokenIsRs256SignedDeflatedContent()
    {
        var content = "{\"resourceType\":\"Bundle\",\"entry\":[\"" + new string('x', 300) + "\"]}";
        // The JWS comes back as a plain string of three dot-separated segments.
        var parts = token.createJWSToken(privateKey, content).ToString(ctx).Split('.');
        Assert.Equal("{\"alg\":\"RS256\",\"zip\":\"DEF\",\"kid\":\"dummy\"}", Encoding.UTF8.GetString(Jose.Base64Url.Decode(parts[0])));
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKey);
        // The RS256 signature is checked over "header.payload" with the public half of the key.
        Assert.True(rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Jose.Base64Url.Decode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // The payload is the raw DEFLATE of the content itself, not a claims object, so inflating
        // it must give the content back unchanged.
        using var inflate = new DeflateStream(new MemoryStream(Jose.Base64Url.Decode(parts[1])), CompressionMode.Decompress);
        Assert.Equal(content, new StreamReader(inflate).ReadToEnd());
    }

    [Fact]
    public void JweTokenDecryptsToTheClaims()
    {
        var jwe = token.createJWEToken(publicKey, "secret content").ToString(ctx);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKey);
        var header = Jose.JWT.Headers(jwe);
        // The headers are read without decrypting: RSA-OAEP wraps the key and A128CBC-HS256
        // encrypts the content.
        Assert.Equal(("RSA-OAEP", "A128CBC-HS256"), (header["alg"], header["enc"]));
        // Decrypting with the private key gives a JSON claims object that carries the content
        // under "data".
        var claims = JsonDocument.Parse(Jose.JWT.Decode(jwe, rsa, Jose.JweAlgorithm.RSA_OAEP, Jose.JweEncryption.A128CBC_HS256)).RootElement;
        Assert.Equal("secret content", claims.GetProperty("data").GetString());
        Assert.Equal(claims.GetProperty("iat").GetInt64(), claims.GetProperty("nbf").GetInt64());
        Assert.True(Guid.TryParse(claims.GetProperty("jti").GetString(), out _));
    }
}
