// Stand-in for the PHP libraries Sop JWX (Sop.JWX) and Sop CryptoEncoding (Sop.CryptoEncoding), which NuGet does not
// serve: JWT claims signed as a compact JWS with HS256 by .NET's HMAC, or encrypted as a compact JWE with RSA-OAEP and
// A128CBC-HS256 by jose-jwt.
using System.Security.Cryptography;
using Jose;
using Pchp.Core;
using Pchp.Core.Reflection;
using Pchp.Library;
using Sop.CryptoEncoding;
using Sop.JWX.JWE.EncryptionAlgorithm;
using Sop.JWX.JWE.KeyAlgorithm;
using Sop.JWX.JWK.RSA;
using Sop.JWX.JWS.Algorithm;

namespace Sop.CryptoEncoding
{
    public class PEM
    {
        internal readonly string Text;

        PEM(string text) => Text = text;

        public static PEM fromString(Context ctx, PhpString str) => new(str.ToString());
    }
}

namespace Sop.JWX.JWK.RSA
{
    public class RSAPublicKeyJWK
    {
        internal readonly System.Security.Cryptography.RSA Key = System.Security.Cryptography.RSA.Create();

        public static RSAPublicKeyJWK fromPEM(Context ctx, PEM pem)
        {
            var jwk = new RSAPublicKeyJWK();
            jwk.Key.ImportFromPem(pem.Text);
            return jwk;
        }
    }
}

namespace Sop.JWX.JWS.Algorithm
{
    public class HS256Algorithm(Context ctx, PhpString key)
    {
        internal PhpValue Name => "HS256";

        internal byte[] Sign(byte[] input) => HMACSHA256.HashData(key.ToBytes(ctx), input);
    }
}

namespace Sop.JWX.JWE.KeyAlgorithm
{
    public abstract class RSAESKeyAlgorithm
    {
        internal RSAPublicKeyJWK Jwk;
        internal abstract JweAlgorithm Algorithm { get; }

        // An instance of the class that type names, keyed with the public key.
        public static RSAESKeyAlgorithm fromPublicKey(Context ctx, PhpTypeInfo type, RSAPublicKeyJWK jwk)
        {
            var algorithm = (RSAESKeyAlgorithm)Activator.CreateInstance(type.Type);
            algorithm.Jwk = jwk;
            return algorithm;
        }
    }

    public class RSAESOAEPAlgorithm : RSAESKeyAlgorithm
    {
        internal override JweAlgorithm Algorithm => JweAlgorithm.RSA_OAEP;
    }
}

namespace Sop.JWX.JWE.EncryptionAlgorithm
{
    public class A128CBCHS256Algorithm
    {
        public A128CBCHS256Algorithm(Context ctx) { }

        internal JweEncryption Encryption => JweEncryption.A128CBC_HS256;
    }
}

namespace Sop.JWX.Util
{
    public class UUIDv4
    {
        readonly Guid uuid = Guid.NewGuid();

        public static UUIDv4 createRandom(Context ctx) => new();

        public string canonical() => uuid.ToString();
    }
}

namespace Sop.JWX.JWT.Parameter
{
    public class JWTParameter(Context ctx, PhpString name, PhpValue value)
    {
        internal IntStringKey Name => new(name.ToString());
        internal PhpValue Value => value;
    }
}

namespace Sop.JWX.JWT.Header
{
    public class Header
    {
        internal readonly Parameter.JWTParameter[] Parameters;

        public Header(Context ctx, Parameter.JWTParameter[] parameters) => Parameters = parameters;
    }
}

namespace Sop.JWX.JWT.Claim
{
    public class Claim
    {
        internal readonly IntStringKey Name;
        internal readonly PhpValue Value;

        public Claim(Context ctx, PhpString name, PhpValue value, object validator) => (Name, Value) = (new IntStringKey(name.ToString()), value);
    }

    public class IssuerClaim(Context ctx, PhpString issuer) : Claim(ctx, "iss", issuer, null);

    public class SubjectClaim(Context ctx, PhpString subject) : Claim(ctx, "sub", subject, null);

    public class AudienceClaim(Context ctx, PhpString[] audiences) : Claim(ctx, "aud", new PhpArray(audiences.Select(a => (PhpValue)a)), null);

    public class IssuedAtClaim(Context ctx, long time) : Claim(ctx, "iat", time, null)
    {
        public static IssuedAtClaim now(Context ctx) => new(ctx, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    public class NotBeforeClaim(Context ctx, long time) : Claim(ctx, "nbf", time, null)
    {
        public static NotBeforeClaim now(Context ctx) => new(ctx, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    public class JWTIDClaim(Context ctx, PhpString id) : Claim(ctx, "jti", id, null);
}

namespace Sop.JWX.JWT
{
    public class Claims(Context ctx, Claim.Claim[] claims)
    {
        internal string Json() => JsonSerialization.json_encode(ctx, claims.Aggregate(new PhpArray(), (set, claim) => { set[claim.Name] = claim.Value; return set; }));
    }

    public class JWT
    {
        readonly string jwt;

        JWT(string token) => jwt = token;

        public static JWT signedFromClaims(Context ctx, Claims claims, HS256Algorithm algorithm, Header.Header header)
        {
            var fields = new PhpArray { { new IntStringKey("alg"), algorithm.Name } };
            foreach (var parameter in header.Parameters) fields[parameter.Name] = parameter.Value;
            var input = $"{Encode(JsonSerialization.json_encode(ctx, fields))}.{Encode(claims.Json())}";
            return new JWT($"{input}.{Base64Url.Encode(algorithm.Sign(System.Text.Encoding.ASCII.GetBytes(input)))}");
        }

        /// <summary>
        /// The header parameters and zipAlgorithm are ignored here, so the JWE header gets none of
        /// the given parameters and the payload is never compressed, whereas Sop JWX puts them in
        /// the header and, when a zip algorithm is given, compresses the payload.
        /// </summary>
        public static JWT encryptedFromClaims(Context ctx, Claims claims, RSAESKeyAlgorithm keyAlgorithm, A128CBCHS256Algorithm encryption, object zipAlgorithm, Header.Header header) =>
            new(Jose.JWT.Encode(claims.Json(), keyAlgorithm.Jwk.Key, keyAlgorithm.Algorithm, encryption.Encryption));

        static string Encode(string json) => Base64Url.Encode(System.Text.Encoding.UTF8.GetBytes(json));

        public string token() => jwt;
    }
}
