/*
 * Runs HealthDataManager against the in-memory key server, which is started once when the class is
 * first used, on port 0 so the system picks a free port; after Start, Urls holds the bound
 * address. xUnit makes a new instance for each test, so each test gets its own temporary root
 * folder, deleted in Dispose, and a random patient id. Stored keys therefore can't clash even
 * though every test shares the one server. Every Manager call builds a new Context on that root
 * and URL, so managers share only what the server holds. Failures are checked by the message of
 * the SPL exception the manager throws.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Hosting;
using Pchp.Core;
using SplException = Pchp.Library.Spl.Exception;

public class ManagerTests : IDisposable
{
    static readonly string ApiUrl = StartServer();
    readonly string root = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The random suffix keeps each test's key pairs apart on the shared server. It is only
    /// letters, digits, '-' and '_', so it passes the patient id check.
    /// </summary>
    readonly string patient = "patient-" + Guid.NewGuid().ToString("N");

    static string StartServer()
    {
        var app = QrLibraryApi.Create("http://127.0.0.1:0");
        app.Start();
        return app.Urls.Single();
    }

    HealthDataManager Manager(PhpValue institution)
    {
        // The manager writes its files under RootPath, which is why the paths checked below start
        // with {root}/src/.
        var ctx = new Context { RootPath = root };
        // Only API_URL is set. These tests make no token, so no JWT_SECRET is needed.
        ctx.Globals[new IntStringKey("fhir_qr_config")] = new PhpArray(1) { { new IntStringKey("API_URL"), ApiUrl } };
        return new HealthDataManager(ctx, institution);
    }

    static string Item(PhpValue array, string key) => array.ToArray().GetItemValue(new IntStringKey(key)).ToString(null);

    /// <summary>
    /// ThrowsAny also passes when a subclass of the SPL exception is thrown.
    /// </summary>
    static string Error(Action job) => Assert.ThrowsAny<SplException>(job).getMessage();

    /// <summary>
    /// Checks that the two PEMs belong together: the public key derived from the returned private
    /// key must equal the returned public key. Trim drops the trailing "\n" that the export adds.
    /// </summary>
    static void AssertPair(PhpValue keys)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(Item(keys, "private_key"));
        Assert.Equal(Item(keys, "public_key").Trim(), rsa.ExportSubjectPublicKeyInfoPem());
    }

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void InstitutionIsOneToFour()
    {
        // Ids 1 to 4 are accepted as a number or as a numeric string; 0, 5, a non-numeric string
        // and null all fail.
        Manager(1L);
        Manager("4");
        Assert.All(new PhpValue[] { 0L, 5L, "abc", PhpValue.Null }, id => Assert.Equal("Invalid hospital id", Error(() => Manager(id))));
    }

    [Fact]
    public void SimulateJWSKeysWritesAMatchingPair()
    {
        var keys = Manager(2L).simulateJWSKeys();
        // Simulated keys go to src/test_jws/{institution}/, and the files must hold exactly the
        // returned PEMs.
        var folder = $"{root}/src/test_jws/2/";
        Assert.Equal(Item(keys, "private_key"), File.ReadAllText(folder + "test-private-key.pem"));
        Assert.Equal(Item(keys, "public_key"), File.ReadAllText(folder + "test-public-key.pem"));
        AssertPair(keys);
    }

    [Fact]
    public void SigningKeyIsKeptUnderItsKid()
    {
        var manager = Manager(1L);
        var kid = "kid_" + patient;
        var pem = Item(manager.simulateJWSKeys(), "private_key");
        manager.setSigPrivateKey(kid, pem);
        var stored = manager.getSigPrivateKey(kid);
        Assert.Equal((kid, pem), (Item(stored, "kid"), Item(stored, "private_key")));
        manager.deleteSigPrivateKey(kid);
        // Getting a deleted kid gives an empty array rather than an error, but deleting it again
        // fails with the server's "Row not found".
        Assert.Equal(0, manager.getSigPrivateKey(kid).ToArray().Count);
        Assert.Equal("Row not found", Error(() => manager.deleteSigPrivateKey(kid)));
    }

    [Fact]
    public void PatientKeyPairIsKeptPerInstitution()
    {
        var manager = Manager(3L);
        manager.createEncKeyPair(patient);
        // A second create for the same patient fails. The message is the manager's own, not the
        // server's "Key pair already exists".
        Assert.Equal("Error Saving Encryption Key Pair", Error(() => manager.createEncKeyPair(patient)));
        // The server keys pairs by institution, patient and type, so institution 1 sees no pair
        // that institution 3 made.
        Assert.Equal(0, Manager(1L).getEncKeyPair(patient).ToArray().Count);
        AssertPair(manager.getEncKeyPair(patient));
        manager.deleteEncKeyPair(patient);
        Assert.Equal(0, manager.getEncKeyPair(patient).ToArray().Count);
        Assert.Equal("Row not found", Error(() => manager.deleteEncKeyPair(patient)));
    }

    [Fact]
    public void PrivateKeyQrFilesAreWrittenForThePatient()
    {
        var manager = Manager(4L);
        // Making a QR code fails until the patient has a key pair.
        Assert.Equal("Keys not found", Error(() => manager.generateEncPrivateKeyQr(patient)));
        manager.createEncKeyPair(patient);
        var names = QrCodeTests.Strings(manager.generateEncPrivateKeyQr(patient));
        // The private key PEM does not fit in one code, so it is split over two files in
        // src/patient_qr/{institution}/{patient}/.
        Assert.Equal([$"{root}/src/patient_qr/4/{patient}/private-key-0.png", $"{root}/src/patient_qr/4/{patient}/private-key-1.png"], names);
        Array.ForEach(names, QrCodeTests.AssertPng);
    }

    [Fact]
    public void ArgumentsAreValidated()
    {
        var manager = Manager(1L);
        var pem = Item(manager.simulateJWSKeys(), "private_key");
        // A kid containing '-' and '_' passes. A PKCS#1 PEM ("BEGIN RSA PRIVATE KEY") passes too,
        // because the PEM pattern lets words stand before PRIVATE.
        using (var rsa = RSA.Create(2048)) manager.setSigPrivateKey("Ab-_09" + patient, rsa.ExportRSAPrivateKeyPem());
        // An empty kid, a space, a slash or '=' fails the identifier pattern. Null turns into an
        // empty string and fails too.
        Assert.All(new PhpValue[] { "", "a b", "a/b", "kid=", PhpValue.Null }, kid => Assert.Equal("Invalid kid argument", Error(() => manager.setSigPrivateKey(kid, pem))));
        // A public key PEM fails because it is not PRIVATE. Swapping only the END line to "RSA
        // PRIVATE" fails because END must repeat the words that followed BEGIN.
        Assert.All(new PhpValue[] { "", "not a pem", Item(manager.simulateJWSKeys(), "public_key"), pem.Replace("-----END PRIVATE", "-----END RSA PRIVATE") },
            bad => Assert.Equal("Invalid private pem argument", Error(() => manager.setSigPrivateKey("kid", bad))));
        // Path-like ids such as "../up" and "p/1" are rejected by every call that takes a patient
        // id, before any folder is named after them.
        Assert.All(new PhpValue[] { "", "../up", "a b", "p/1" }, id =>
        {
            Assert.Equal("Invalid patient id", Error(() => manager.createEncKeyPair(id)));
            Assert.Equal("Invalid patient id", Error(() => manager.getEncKeyPair(id)));
            Assert.Equal("Invalid patient id", Error(() => manager.generateEncPrivateKeyQr(id)));
        });
        Assert.Equal("Invalid kid argument", Error(() => manager.getSigPrivateKey("a.b")));
        Assert.Equal("Invalid kid argument", Error(() => manager.deleteSigPrivateKey("a.b")));
    }
}
