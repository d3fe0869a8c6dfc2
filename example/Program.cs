// The library's example: runs one job of HealthDataManager, HealthDataToken or HealthDataQrCode by name.
//   dotnet run --project example -- HealthDataManager <institution> <method> [args...]
//   dotnet run --project example -- HealthDataToken <method> [args...]
//   dotnet run --project example -- HealthDataQrCode <method> [args...]
using System;
using System.IO;
using System.Linq;
using Pchp.Core;
using Pchp.Library;

var ctx = new Context { RootPath = Directory.GetCurrentDirectory() };
ctx.Globals[new IntStringKey("fhir_qr_config")] = new PhpArray(2)
{
    { new IntStringKey("API_URL"), Environment.GetEnvironmentVariable("API_URL") },
    { new IntStringKey("JWT_SECRET"), Environment.GetEnvironmentVariable("JWT_SECRET") },
};
// An argument starting with [ is decoded as JSON, and invalid JSON gives null; any other argument
// passes as a plain string.
PhpValue Argument(string text) => text.StartsWith('[') ? JsonSerialization.json_decode(ctx, text) : text;

try
{
    object instance = args[0] switch
    {
        "HealthDataManager" => new HealthDataManager(ctx, args[1]),
        "HealthDataToken" => new HealthDataToken(ctx),
        "HealthDataQrCode" => new HealthDataQrCode(ctx),
        _ => throw new ArgumentException($"Unknown class {args[0]}"),
    };
    // HealthDataManager takes the institution as args[1], so its method name comes one place
    // later.
    var rest = args.Skip(args[0] == "HealthDataManager" ? 2 : 1).ToArray();
    var result = PhpCallback.Create(instance, rest[0]).Invoke(ctx, rest.Skip(1).Select(Argument).ToArray());
    // Arrays print as JSON and JWT objects as their compact token. Anything else uses PHP string
    // conversion.
    Console.WriteLine(result.Object switch
    {
        PhpArray => JsonSerialization.json_encode(ctx, result),
        Sop.JWX.JWT.JWT jwt => jwt.token(),
        _ => result.ToString(ctx),
    });
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
