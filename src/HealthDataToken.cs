/*
 * Builds tokens around a payload: an HS256-signed JWT keyed by a global secret, a compact RS256
 * JWS over deflated content, and an RSA-OAEP-encrypted JWE. All three methods are independent and
 * can be called in any order. The JWS path relies on the HealthDataQrCode helper created at
 * construction for its base64url encoding.
 */
using Gamegos.JWS.Algorithm;
using Pchp.Core;
using Pchp.Core.Reflection;
using Pchp.Core.Utilities;
using Sop.CryptoEncoding;
using Sop.JWX.JWE.EncryptionAlgorithm;
using Sop.JWX.JWE.KeyAlgorithm;
using Sop.JWX.JWK.RSA;
using Sop.JWX.JWS.Algorithm;
using Sop.JWX.JWT;
using Sop.JWX.JWT.Claim;
using Sop.JWX.JWT.Header;
using Sop.JWX.JWT.Parameter;
using Sop.JWX.Util;
using static Pchp.Core.Operators;
using Library = Pchp.Library;

[PhpType(@"HealthDataToken", @"src/HealthDataToken.php")]
public partial class HealthDataToken
{
    protected readonly Context ctx;
    /// <summary>
    /// Helper that supplies base64UrlEncode; it is set only by __construct, so the JWS method needs
    /// construction to have completed.
    /// </summary>
    private PhpValue qrcode_instance;

    [PhpHidden]
    public HealthDataToken()
        : this(ContextExtensions.CurrentContext)
    { }
    /// <summary>
    /// Sets the context through the fields-only constructor first, then runs __construct to create
    /// the helper.
    /// </summary>
    public HealthDataToken(Context ctx) : this(ctx, default(DummyFieldsOnlyCtor))
    {
        this.__construct();
    }
    protected HealthDataToken(Context ctx, DummyFieldsOnlyCtor _)
    {
        this.ctx = ctx;
    }
    public PhpValue __construct()
    {
        ctx.ExpectTypeDeclared<HealthDataQrCode>();
        qrcode_instance = PhpValue.FromClass(new HealthDataQrCode(ctx));
        return PhpValue.Null;
    }
    /// <summary>
    /// Reads JWT_SECRET from the global fhir_qr_config array and returns a JWT object, not a
    /// string, signed with HS256 and carrying a header zip parameter of DEF.
    /// </summary>
    public virtual PhpValue createPEMToken(PhpValue data, PhpValue user_id)
    {
        PassValue(ref data);
        PassValue(ref user_id);
        PhpValue fhir_qr_config = (PhpValue)ctx.Globals.EnsureItemAlias(new IntStringKey("fhir_qr_config"));
        var secret = GetItemValue(fhir_qr_config, (PhpValue)"JWT_SECRET", false).GetValue();
        // A missing, empty or otherwise falsy secret stops token creation with an exception.
        if (!secret.ToBoolean())
            throw new Library.Spl.Exception("JWT secret is not set", 0L, null);
        ctx.ExpectTypeDeclared<Claims>();
        ctx.ExpectTypeDeclared<IssuerClaim>();
        ctx.ExpectTypeDeclared<SubjectClaim>();
        ctx.ExpectTypeDeclared<AudienceClaim>();
        var audience = new PhpString.Blob(2);
        audience.Add("Patient:");
        // The audience is "Patient:" followed by the user id; for example id 42 gives
        // "Patient:42".
        audience.Add(user_id, ctx);
        ctx.ExpectTypeDeclared<IssuedAtClaim>();
        ctx.ExpectTypeDeclared<NotBeforeClaim>();
        ctx.ExpectTypeDeclared<JWTIDClaim>();
        ctx.ExpectTypeDeclared<UUIDv4>();
        ctx.ExpectTypeDeclared<Claim>();
        // The issue time and not-before time are both the moment of the call, and the ID is a
        // fresh random UUIDv4, so repeated calls produce different tokens.
        var claims = new Claims(ctx, new Claim[] { new IssuerClaim(ctx, (PhpString)"Obtera QR Code Generator"), new SubjectClaim(ctx, (PhpString)"Private Key"), new AudienceClaim(ctx, new PhpString[] { new PhpString(audience) }), IssuedAtClaim.now(ctx), NotBeforeClaim.now(ctx), new JWTIDClaim(ctx, UUIDv4.createRandom(ctx).canonical()), new Claim(ctx, (PhpString)"data", data, null) });
        // JWT token
        ctx.ExpectTypeDeclared<JWT>();
        ctx.ExpectTypeDeclared<HS256Algorithm>();
        ctx.ExpectTypeDeclared<Header>();
        ctx.ExpectTypeDeclared<JWTParameter>();
        return PhpValue.FromClass(JWT.signedFromClaims(ctx, claims, new HS256Algorithm(ctx, Convert.ToPhpString(secret, ctx)), new Header(ctx, new JWTParameter[] { new JWTParameter(ctx, (PhpString)"zip", (PhpValue)"DEF") })));
    }
    /// <summary>
    /// Builds a compact JWS as header.payload.signature: raw-deflated content, a JSON header with
    /// RS256, zip DEF and a kid, each base64url-encoded, and an RSA PKCS#1 v1.5 signature over the
    /// first two parts.
    /// </summary>
    public virtual PhpValue createJWSToken(PhpValue private_key, PhpValue content)
    {
        PassValue(ref private_key);
        PassValue(ref content);
        // gzdeflate yields raw DEFLATE with the default level (-1); a failure becomes false before
        // encoding.
        var zipped_content = Library.Zlib.gzdeflate(Convert.ToPhpString(content, ctx).ToBytes(ctx), -1);
        PhpValue zipped_content1;
        if (PhpString.IsNull(zipped_content))
            zipped_content1 = PhpValue.False;
        else
        {
            zipped_content1 = (PhpValue)zipped_content;
        }
        var SHCdata = ((HealthDataQrCode)qrcode_instance.Object).base64UrlEncode(zipped_content1);
        var SHCheaderdata = new PhpArray(3);
        SHCheaderdata.Add(new IntStringKey("alg"), (PhpValue)"RS256");
        SHCheaderdata.Add(new IntStringKey("zip"), (PhpValue)"DEF");
        SHCheaderdata.Add(new IntStringKey("kid"), (PhpValue)"dummy");
        var SHCheadervalues = Library.JsonSerialization.json_encode(ctx, (PhpValue)SHCheaderdata, 0, 512L);
        PhpValue SHCheader;
        if (SHCheadervalues == null)
            SHCheader = PhpValue.False;
        else
        {
            SHCheader = (PhpValue)SHCheadervalues;
        }
        var SHCheader_final = ((HealthDataQrCode)qrcode_instance.Object).base64UrlEncode(SHCheader);
        ctx.ExpectTypeDeclared<RSA_SSA_PKCSv15>();
        var RSAProvider = new RSA_SSA_PKCSv15(ctx, 7L);
        var secured_input_blob = new PhpString.Blob(3);
        secured_input_blob.Add(SHCheader_final, ctx);
        secured_input_blob.Add(".");
        secured_input_blob.Add(SHCdata, ctx);
        var secured_input = new PhpString(secured_input_blob);
        // The signature covers exactly the encoded header, a dot and the encoded payload, so the
        // signed bytes must match the returned prefix.
        var sig = RSAProvider.sign(private_key, (PhpValue)secured_input);
        var fin = ((HealthDataQrCode)qrcode_instance.Object).base64UrlEncode(sig);
        var final_blob = new PhpString.Blob(3);
        final_blob.Add(secured_input);
        final_blob.Add(".");
        final_blob.Add(fin, ctx);
        var final_result = new PhpString(final_blob);
        return final_result;
    }
    /// <summary>
    /// Encrypts the claims (issue time, not-before time, random ID and content) to an RSA public
    /// key given in PEM form, and returns the compact JWE string.
    /// </summary>
    public virtual PhpValue createJWEToken(PhpValue public_key, PhpValue content)
    {
        PassValue(ref public_key);
        PassValue(ref content);
        ctx.ExpectTypeDeclared<Claims>();
        ctx.ExpectTypeDeclared<IssuedAtClaim>();
        ctx.ExpectTypeDeclared<NotBeforeClaim>();
        ctx.ExpectTypeDeclared<JWTIDClaim>();
        ctx.ExpectTypeDeclared<UUIDv4>();
        ctx.ExpectTypeDeclared<Claim>();
        var claims = new Claims(ctx, new Claim[] { IssuedAtClaim.now(ctx), NotBeforeClaim.now(ctx), new JWTIDClaim(ctx, UUIDv4.createRandom(ctx).canonical()), new Claim(ctx, (PhpString)"data", content, null) });
        ctx.ExpectTypeDeclared<RSAPublicKeyJWK>();
        ctx.ExpectTypeDeclared<PEM>();
        // The PEM text is parsed and converted to an RSA public JWK before a key algorithm can be
        // derived from it.
        var jwk = RSAPublicKeyJWK.fromPEM(ctx, PEM.fromString(ctx, StrictConvert.ToPhpString(public_key, ctx)));
        ctx.ExpectTypeDeclared<RSAESOAEPAlgorithm>();
        // The content key is wrapped with RSAES-OAEP, and the payload is encrypted with
        // A128CBC-HS256.
        var key_alg = RSAESKeyAlgorithm.fromPublicKey(ctx, PhpTypeInfoExtension.GetPhpTypeInfo<RSAESOAEPAlgorithm>(), jwk);
        ctx.ExpectTypeDeclared<A128CBCHS256Algorithm>();
        var enc = new A128CBCHS256Algorithm(ctx);
        ctx.ExpectTypeDeclared<JWT>();
        var jwt = JWT.encryptedFromClaims(ctx, claims, key_alg, enc, null, null);
        return (PhpValue)jwt.token();
    }
}
