// Stand-in for the qr-library API server, which this machine lacks: keeps signing keys and patients' key pairs in
// memory while it runs, and answers errors with HTTP 500 and {"message": ...}.
// Run: dotnet run --project stubs/QrLibraryApi -- http://127.0.0.1:5080
using System.Collections.Concurrent;

public static class QrLibraryApi
{
    public static void Main(string[] args) => Create(args[0]).Run();

    public static WebApplication Create(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        app.Urls.Add(url);
        var privateKeys = new ConcurrentDictionary<string, string>();
        var keyPairs = new ConcurrentDictionary<string, string[]>();
        static string PairKey(IFormCollection f) => $"{f["institution_id"]}/{f["emr_patient_id"]}/{f["jose_type"]}";
        var done = new { message = "Done" };
        static object Fail(string message) => throw new InvalidOperationException(message);

        void Post(string path, Func<IFormCollection, object> answer) => app.MapPost("/qr-library/" + path, async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            try { return Results.Json(answer(form)); }
            catch (InvalidOperationException e) { return Results.Json(new { message = e.Message }, statusCode: 500); }
        });

        Post("sig-private-key", f => { privateKeys[f["kid"]] = f["private_key"]; return done; });
        Post("get-private-key", f => new { data = privateKeys.TryGetValue(f["kid"], out var key) ? new[] { f["kid"].ToString(), key } : [] });
        Post("del-private-key", f => privateKeys.TryRemove(f["kid"], out _) ? done : Fail("Row not found"));
        Post("key-pair", f => keyPairs.TryAdd(PairKey(f), [f["pem_list[private_key]"], f["pem_list[public_key]"]])
            ? done : Fail("Key pair already exists"));
        Post("get-key-pair", f => keyPairs.TryGetValue(PairKey(f), out var pair)
            ? new { data = new { pem_list = new object[] { new { private_key = pair[0] }, new { public_key = pair[1] } } } }
            : Fail("Row not found"));
        Post("del-key-pair", f => keyPairs.TryRemove(PairKey(f), out _) ? done : Fail("Row not found"));
        return app;
    }
}
