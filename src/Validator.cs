using System.Text.RegularExpressions;
using Pchp.Core;

[PhpType(@"Validator", @"src/Validator.php")]
public partial class Validator
{
    protected readonly Context ctx;

    // A key id, and a patient id that becomes a folder name: base64url characters, '-' and '_' beside letters and digits.
    static readonly Regex Identifier = new Regex(@"^[A-Za-z0-9_-]+\z");
    static readonly Regex PrivatePem = new Regex(@"^\s*-----BEGIN ((?:[A-Z]+ )*)PRIVATE KEY-----[A-Za-z0-9+/=\s]+-----END \1PRIVATE KEY-----\s*\z");

    public Validator(Context ctx)
    {
        this.ctx = ctx;
    }

    public virtual PhpValue isValidKID(PhpValue kid)
    {
        return Identifier.IsMatch(kid.ToString(ctx));
    }

    public virtual PhpValue isValidPEM(PhpValue private_pem)
    {
        return PrivatePem.IsMatch(private_pem.ToString(ctx));
    }

    public virtual PhpValue isValidUserID(PhpValue user_id)
    {
        return Identifier.IsMatch(user_id.ToString(ctx));
    }
}
