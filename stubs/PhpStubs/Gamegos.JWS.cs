// Stand-in for the PHP library Gamegos JWS (Gamegos.JWS), which NuGet does not serve: RSASSA-PKCS1-v1_5 signatures
// made by .NET's RSA.
using System.Security.Cryptography;
using Pchp.Core;

namespace Gamegos.JWS.Algorithm
{
    public class RSA_SSA_PKCSv15(Context ctx, long algorithm)
    {
        // OpenSSL's digest number: 7 is SHA-256, the one its callers name; .NET refuses any other.
        readonly HashAlgorithmName hash = algorithm == 7 ? HashAlgorithmName.SHA256 : new($"OpenSSL digest {algorithm}");

        public PhpString sign(PhpValue key, PhpValue data)
        {
            using var rsa = RSA.Create();
            // Takes PEM text only; PHP's openssl_sign also accepts key objects.
            rsa.ImportFromPem(key.ToString(ctx));
            return new PhpString(rsa.SignData(Pchp.Core.Convert.ToPhpString(data, ctx).ToBytes(ctx), hash, RSASignaturePadding.Pkcs1));
        }
    }
}
