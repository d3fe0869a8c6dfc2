/*
 * Manages key material for one institution against a remote key service. The constructor checks
 * the institution number, builds the HTTP client and helper objects, and reads the service base
 * URL from the global configuration; every later call depends on that state. Key pairs are
 * generated locally with OpenSSL and either written to PEM files or posted to the service. Stored
 * keys are fetched, deleted, or turned into a QR image. Server-side failures arrive as GuzzleHttp
 * ServerException, and the JSON "message" field of the response body is re-thrown as a plain
 * exception.
 */
using Pchp.Core;
using Pchp.Library;

#region HealthDataManager

/// <summary>
/// Contains <c>class</c> :<c>HealthDataManager</c> declaration.
/// </summary>
[PhpType(@"HealthDataManager", "src/HealthDataManager.php")]
public partial class HealthDataManager
{
    #region CommonFields

    /// <summary>
    /// Context that every PHP library call and late-bound method call in this class runs against;
    /// it is set before any field or method is used.
    /// </summary>
    protected readonly Context @__ctx;

    #endregion

    #region Global Declarations

    internal PhpArray privateKeyConfig = PhpArray.Empty;
    /// <summary>
    /// Directory most recently prepared by _setStorageDirectory; simulateJWSKeys and
    /// generateEncPrivateKeyQr read it right after setting it.
    /// </summary>
    PhpValue storage_path;
    PhpValue token_instance;
    PhpValue qrcode_instance;
    PhpValue validator_instance;
    PhpValue client;
    PhpValue endpoint;
    PhpValue institution;

    #endregion

    #region Declarations

    /// <summary>
    /// Options for openssl_pkey_new when creating signing keys: 2048-bit keys. The array is static
    /// and shared, so callers deep-copy it before use.
    /// </summary>
    internal static PhpArray sigKeyConfig = new PhpArray(2) {
        {new Pchp.Core.IntStringKey ("private_key_bits"), 2048L},
        {new Pchp.Core.IntStringKey ("private_key_type"), 0L},
    };
    /// <summary>
    /// Options for encryption keys; the values are identical to sigKeyConfig but kept separate, so
    /// either can change without affecting the other.
    /// </summary>
    internal static PhpArray encKeyConfig = new PhpArray(2) {
        {new Pchp.Core.IntStringKey ("private_key_bits"), 2048L},
        {new Pchp.Core.IntStringKey ("private_key_type"), 0L},
    };

    #endregion

    #region class HealthDataManager

    /// <summary>
    /// Convenience overload that binds the instance to the ambient current context instead of
    /// taking one explicitly.
    /// </summary>
    [PhpHidden]
    public HealthDataManager (PhpValue selected_institution)
        : this (Pchp.Core.Utilities.ContextExtensions.CurrentContext, selected_institution)
    {
    }


    /// <summary>
    /// Runs the fields-only constructor first so the context exists, then __construct, so an
    /// invalid institution fails during creation.
    /// </summary>
    public HealthDataManager(Context/*!*/ctx, PhpValue selected_institution)
        : this (ctx, default(Pchp.Core.DummyFieldsOnlyCtor))
    {
        __construct(selected_institution: selected_institution);
    }

    /// <summary>
    /// Assigns only the context; every other field keeps its default until __construct runs.
    /// </summary>
    protected HealthDataManager(Context/*!*/ctx, Pchp.Core.DummyFieldsOnlyCtor _)
    {
        @__ctx = ctx;
    }

    public PhpValue __construct(PhpValue selected_institution)
    {
        // Binds to the global fhir_qr_config entry, creating it if it is absent; its API_URL item
        // becomes the base of every request URL.
        PhpValue fhir_qr_config = (PhpValue)@__ctx.Globals.EnsureItemAlias((new Pchp.Core.IntStringKey ("fhir_qr_config")));

        // Loose PHP comparison admits 1 through 4 inclusive. For example, 4 or the string "2"
        // passes, while 0 or 5 reaches the exception below, and no field is set.
        if (Comparison.Compare(1L, selected_institution) <= 0 && Comparison.Compare(selected_institution, 4L) <= 0){
            token_instance = PhpValue.FromClass(new HealthDataToken(@__ctx));
            qrcode_instance = PhpValue.FromClass(new HealthDataQrCode(@__ctx));
            validator_instance = PhpValue.FromClass(new Validator(@__ctx));
            client = PhpValue.FromClass(new GuzzleHttp.Client (@__ctx, PhpArray.Empty));
            // Deep copies keep the stored endpoint and institution independent of later changes to
            // the global config or the caller's variable.
            endpoint = Operators.GetItemValue(fhir_qr_config, (PhpValue)("API_URL"), false).GetValue().DeepCopy();
            institution = selected_institution.DeepCopy();
        }else { 
            throw new Pchp.Library.Spl.Exception ("Invalid hospital id", 0L, null);
        }
        return PhpValue.Null;
    }

    private PhpArray _generateJWSKeys()
    {
        PhpArray config = sigKeyConfig.DeepCopy();
        // The resource from openssl_pkey_new is used for both the export call and the details call
        // that follow.
        PhpValue res = PhpValue.FromClass(Pchp.Library.OpenSSL.openssl_pkey_new(config));
        // openssl_pkey_export fills its second argument by reference, so an alias is passed and
        // its Value holds the PEM private key afterwards.
        PhpAlias privateKey = new PhpAlias(PhpValue.Null);
        @__ctx.Call("openssl_pkey_export", res, PhpValue.Create(privateKey));
        // The "key" entry of the details array is the PEM-encoded public half of the same key.
        PhpValue details = @__ctx.Call("openssl_pkey_get_details", res);
        PhpValue publicKey;
        publicKey = Operators.GetItemValue(details, (PhpValue)("key"), false).GetValue().DeepCopy();

        // Callers look up the result by the keys private_key and public_key, so these names must
        // stay in step with simulateJWSKeys and createEncKeyPair.
        PhpArray ks = new PhpArray (2){
            {new Pchp.Core.IntStringKey ("private_key"), privateKey.Value.GetValue().DeepCopy()},
            {new Pchp.Core.IntStringKey ("public_key"), publicKey.DeepCopy()},
        };

        return ks;
    }

    /// <summary>
    /// Same steps as _generateJWSKeys, but driven by encKeyConfig; createEncKeyPair uses it for the
    /// pair it uploads.
    /// </summary>
    private PhpArray _generateJWEKeys()
    {
        PhpArray config = encKeyConfig.DeepCopy();
        PhpValue res = PhpValue.FromClass(Pchp.Library.OpenSSL.openssl_pkey_new(config));
        PhpAlias privateKey = new PhpAlias(PhpValue.Null);
        @__ctx.Call("openssl_pkey_export", res, PhpValue.Create(privateKey));
        PhpValue details = @__ctx.Call("openssl_pkey_get_details", res);
        PhpValue publicKey;
        publicKey = Operators.GetItemValue(details, (PhpValue)("key"), false).GetValue().DeepCopy();

        var ks = new PhpArray (2){
            {new Pchp.Core.IntStringKey ("private_key"), privateKey.Value.GetValue().DeepCopy()},
            {new Pchp.Core.IntStringKey ("public_key"), publicKey.DeepCopy()},
        };

        return ks;
    }

    void _setStorageDirectory(PhpValue path)
    {
        PhpValue path_ = path.DeepCopy();

        // Creates the directory only when nothing exists at the path. The mkdir call's recursive
        // flag builds missing parents, such as both institution and patient levels. If a regular
        // file already sits there, nothing is created, but the path is still stored.
        if (!PhpPath.file_exists(@__ctx, path_.AsString(@__ctx)))
        {
            PhpDirectory.mkdir(@__ctx, path_.AsString(@__ctx), 511, true, null);
        }
        storage_path = path_.DeepCopy();
    }

    /// <summary>
    /// Posts the patient id, jose_type JWE and the institution to get-key-pair, then returns
    /// data.pem_list from the decoded JSON. request_type only decides how a "row not found" server
    /// error is reported.
    /// </summary>
    PhpValue _fetchJWEKeys(PhpValue user_id, PhpValue request_type)
    {
        PhpValue body_string = default;
        PhpValue error_msg = default;
        PhpValue keywordFound = default;

        PhpValue result;
        PhpValue newBody;

        try
        {
            result = CallMethod(client, "request", "POST", (PhpValue)(endpoint.ToString(@__ctx) + "/qr-library/get-key-pair"), new PhpArray(1) {
                        {
                            new Pchp.Core.IntStringKey ("form_params"),
                            new PhpArray(3){
                                    {new Pchp.Core.IntStringKey ("emr_patient_id"), user_id.DeepCopy()},
                                    {new Pchp.Core.IntStringKey ("jose_type"), "JWE"},
                                    {new Pchp.Core.IntStringKey ("institution_id"), institution.GetValue().DeepCopy()},
                            } 
                        }
                        });

            newBody = CallMethod(result, "getBody");

            // json_decode here yields objects; GetField converts them to arrays, so nested fields
            // are read by name.
            PhpValue newData = JsonSerialization.json_decode(@__ctx, Pchp.Core.Convert.ToPhpString(newBody, @__ctx));

            return GetField(GetField(newData, "data"), "pem_list").GetValue().DeepCopy();

        }catch(GuzzleHttp.Exception.ServerException ex){
            var response = PhpValue.FromClass(ex.getResponse());

            body_string = (PhpValue) (new PhpString (Pchp.Core.Convert.ToPhpString(((Psr.Http.Message.ResponseInterface)response.Object).getBody(), @__ctx)));

            error_msg = JsonSerialization.json_decode(@__ctx, Pchp.Core.Convert.ToPhpString(body_string, @__ctx));

            // Case-insensitive match: lower-casing first means a message such as "Row Not Found"
            // also counts.
            keywordFound = (PhpValue) Strings.str_contains(Strings.strtolower(GetField(error_msg, "message").ToString(@__ctx)), "row not found");

            // With any request type other than generatePrivateKey, a missing row means the caller
            // gets an empty array instead of an error. For example, getEncKeyPair sees count 0,
            // while generatePrivateKey throws "Keys not found". Other server messages are
            // re-thrown as they are.
            if (keywordFound.ToBoolean() && !StrictComparison.Ceq(request_type, "generatePrivateKey")) { 
                return PhpArray.NewEmpty ();
            } else if (keywordFound.ToBoolean())
            {
                throw new Pchp.Library.Spl.Exception ("Keys not found", 0L, null);
            }
            else
            {
                throw new Pchp.Library.Spl.Exception (GetField(error_msg, "message").ToString(@__ctx), 0L, null);
            }
        }
    }

    /// <summary>
    /// Builds a signing key pair, writes both PEMs to files, and returns the pair. The directory is
    /// test_jws/&lt;institution&gt; beside this script, for example .../src/test_jws/2 for
    /// institution 2.
    /// </summary>
    public virtual PhpValue simulateJWSKeys()
    {
        var path = (PhpValue)(PhpPath.dirname(@__ctx.RootPath + Operators.NormalizePath(@"/src/HealthDataManager.php")) + "/test_jws" + "/" + institution.ToString(@__ctx));
        // Must run before the writes below, because they read storage_path, which this call sets
        // and creates on disk.
        _setStorageDirectory(path);

        var ks = _generateJWSKeys();

        // The file names are fixed, so each call overwrites the previous pair for the same
        // institution.
        PhpPath.file_put_contents(@__ctx, this.storage_path.AsString(@__ctx) + (@"/test-private-key.pem"), ks.GetItemValue(new Pchp.Core.IntStringKey ("private_key")).GetValue().DeepCopy());
        PhpPath.file_put_contents(@__ctx, this.storage_path.AsString(@__ctx) + (@"/test-public-key.pem"), ks.GetItemValue(new Pchp.Core.IntStringKey ("public_key")).GetValue().DeepCopy());

        return ks.DeepCopy();
    }

    /// <summary>
    /// Uploads a signing private key under a kid once both pass the validator. Success yields null;
    /// a server error re-throws the server's message.
    /// </summary>
    public virtual PhpValue setSigPrivateKey(PhpValue kid, PhpValue private_pem)
    {
        try
        {
            // Both validations run before either result is checked, and kid is tested first. When
            // both are invalid, the reported error is about the kid.
            PhpValue isValidKID = CallMethod(validator_instance, "isValidKID", kid);
            PhpValue isValidPEM = CallMethod(validator_instance, "isValidPEM", private_pem);

            if (!isValidKID.ToBoolean())
            {
                throw new Pchp.Library.Spl.Exception("Invalid kid argument", 0L, null);
            }
            else if (!isValidPEM.ToBoolean())
            {
                throw new Pchp.Library.Spl.Exception("Invalid private pem argument", 0L, null);
            }

            PhpValue result = CallMethod(client, "request", "POST", (PhpValue)(this.endpoint.ToString(@__ctx) + "/qr-library/sig-private-key"), new PhpArray(1) {
                             {
                                new Pchp.Core.IntStringKey ("form_params"),
                                new PhpArray(2) {
                                    {
                                        new Pchp.Core.IntStringKey ("kid"),
                                        kid.GetValue().DeepCopy()
                                    },
                                    {
                                        new Pchp.Core.IntStringKey ("private_key"),
                                        private_pem.GetValue().DeepCopy()
                                    }}
                                }
                            });


            PhpValue newBody = CallMethod(result, "getBody");

            PhpValue newData = JsonSerialization.json_decode(@__ctx, Pchp.Core.Convert.ToPhpString(newBody, @__ctx));

        }catch(GuzzleHttp.Exception.ServerException ex){
            var response = PhpValue.FromClass(ex.getResponse());

            PhpValue body_string = (PhpValue) (new PhpString (Pchp.Core.Convert.ToPhpString(((Psr.Http.Message.ResponseInterface)response.Object).getBody(), @__ctx)));

            PhpValue error_msg = JsonSerialization.json_decode(@__ctx, Pchp.Core.Convert.ToPhpString(body_string, @__ctx));

            throw new Pchp.Library.Spl.Exception (GetField(error_msg, "message").ToString(@__ctx), 0L, null);
        }

        return PhpValue.Null;
    }

    /// <summary>
    /// Fetches the private key stored under a kid. The response data is read positionally: index 0
    /// is the kid and index 1 the key.
    /// </summary>
    public virtual PhpValue getSigPrivateKey(PhpValue kid)
    {
        try
        {
            PhpValue isValidKID = CallMethod(validator_instance, "isValidKID", kid);

            if (!isValidKID.ToBoolean())
            {
                throw new Pchp.Library.Spl.Exception("Invalid kid argument", 0L, null);
            }

            PhpValue result = CallMethod(client, "request", "POST", (PhpValue)(this.endpoint.ToString(@__ctx) + "/qr-library/get-private-key"), new PhpArray(1) {
                            {
                                new Pchp.Core.IntStringKey ("form_params"),

                                new PhpArray(1) {
                                    {
                                        new Pchp.Core.IntStringKey ("kid"),
                                        kid.GetValue().DeepCopy()
                                    }
                                }
                            }
                          });

            PhpValue body = CallMethod(result, "getBody");

            PhpValue newData = JsonSerialization.json_decode(@__ctx, Pchp.Core.Convert.ToPhpString(body, @__ctx));
            PhpValue data = GetField(newData, "data").GetValue().DeepCopy();

            // An empty data collection gives an empty array instead of an error, so callers must
            // check the count.
            if (Variables.count(data) > 0)
            {
                return new PhpArray(2){
                    {new Pchp.Core.IntStringKey ("kid"), Operators.GetItemValue(data, (PhpValue)0L, false).GetValue().DeepCopy()},
                    {new Pchp.Core.IntStringKey ("private_key"), Operators.GetItemValue(data, (PhpValue)1L, false).GetValue().DeepCopy()},
                };
            } 

            return PhpArray.NewEmpty();

        }catch(GuzzleHttp.Exception.ServerException ex){
            var response = PhpValue.FromClass(ex.getResponse());

            PhpValue body_string = (PhpValue) (new PhpString (Pchp.Core.Convert.ToPhpString(((Psr.Http.Message.ResponseInterface)response.Object).getBody(), @__ctx)));

            PhpValue error_msg = JsonSerialization.json_decode(@__ctx, Pchp.Core.Convert.ToPhpString(body_string, @__ctx));

            throw new Pchp.Library.Spl.Exception (GetField(error_msg, "message").ToString(@__ctx), 0L, null);
        }
    }

    /// <summary>
    /// Asks the service to delete the key under a kid. The response body is not read, so any
    /// non-exceptional reply returns null.
    /// </summary>
    public virtual PhpValue deleteSigPrivateKey(PhpValue kid)
    {
        try
        {
            PhpValue isValidKID = CallMethod(validator_instance, "isValidKID", kid);

            if (!isValidKID.ToBoolean())
            {
                throw new Pchp.Library.Spl.Exception("Invalid kid argument", 0L, null);
            }

            PhpValue result = CallMethod(client, "request", "POST", (PhpValue)(this.endpoint.ToString(@__ctx) + "/qr-library/del-private-key"), new PhpArray(1) {
                        {
                            new Pchp.Core.IntStringKey ("form_params"),
                            new PhpArray(1) {
                                {
                                    new Pchp.Core.IntStringKey ("kid"),
                                    kid.GetValue().DeepCopy()
                                },
                            }
                        }
                      });

            return PhpValue.Null;

        }catch(GuzzleHttp.Exception.ServerException ex){
            var response = PhpValue.FromClass(ex.getResponse());

            PhpValue body_string = (PhpValue) (new PhpString (Pchp.Core.Convert.ToPhpString(((Psr.Http.Message.ResponseInterface)response.Object).getBody(), @__ctx)));

            PhpValue error_msg = JsonSerialization.json_decode(@__ctx, Pchp.Core.Convert.ToPhpString(body_string, @__ctx));

            throw new Pchp.Library.Spl.Exception (GetField(error_msg, "message").ToString(@__ctx), 0L, null);
        }
    }

    /// <summary>
    /// Generates a fresh encryption pair locally and posts both PEMs as pem_list, along with the
    /// patient id and institution. Nothing is returned or stored locally.
    /// </summary>
    public virtual PhpValue createEncKeyPair(PhpValue user_id)
    {
        try
        {
            PhpValue isValidUserID = CallMethod(validator_instance, "isValidUserID", user_id);

            if (!isValidUserID.ToBoolean())
            {
                // This exception is not a ServerException, so it passes through the catch below
                // with its own message.
                throw new Pchp.Library.Spl.Exception("Invalid patient id", 0L, null);
            }

            PhpArray ks = _generateJWEKeys();

            PhpValue result = CallMethod(client, "request", "POST", (PhpValue)(endpoint.ToString(@__ctx) + "/qr-library/key-pair"), new PhpArray(1) {
                            {
                                new Pchp.Core.IntStringKey ("form_params"),
                                new PhpArray(4) {
                                    {
                                        new Pchp.Core.IntStringKey ("emr_patient_id"),
                                        user_id.GetValue().DeepCopy()
                                    },
                                    {
                                        new Pchp.Core.IntStringKey ("pem_list"),
                                        ks.DeepCopy()
                                    },
                                    {
                                        new Pchp.Core.IntStringKey ("jose_type"),
                                        "JWE"
                                    },
                                    {
                                        new Pchp.Core.IntStringKey ("institution_id"),
                                        institution.GetValue().DeepCopy()
                                    }                           
                                }
                            }
                          });

            return PhpValue.Null;

        }catch(GuzzleHttp.Exception.ServerException){
            // Every server failure here is reported with this fixed text; the server's own message
            // is discarded.
            throw new Pchp.Library.Spl.Exception ("Error Saving Encryption Key Pair", 0L, null);
        }
    }

    /// <summary>
    /// Turns a patient's stored encryption private key into a QR image. The chain is fetch key,
    /// JSON encode, raw deflate, base64UrlEncode, then generatePrivateKeyQRCode, which writes into
    /// patient_qr/&lt;institution&gt;/&lt;patient&gt;.
    /// </summary>
    public virtual PhpValue generateEncPrivateKeyQr(PhpValue user_id)
    {
        // Validation happens outside the try, so this error is thrown directly rather than
        // re-wrapped.
        PhpValue isValidUserID = CallMethod(validator_instance, "isValidUserID", user_id);

        if (!isValidUserID.ToBoolean())
        {
            throw new Pchp.Library.Spl.Exception("Invalid patient id", 0L, null);
        }

        try
        {
            // Passing "generatePrivateKey" makes a missing key pair throw "Keys not found" instead
            // of returning an empty array.
            PhpValue data = this._fetchJWEKeys (user_id, (PhpValue)"generatePrivateKey");
            // The first pem_list entry is expected to carry the private_key field.
            PhpValue private_key = GetField(Operators.GetItemValue(data, (PhpValue)0L, false), "private_key").GetValue().DeepCopy();
            PhpValue array = new PhpArray (2) {
                {new Pchp.Core.IntStringKey ("key"), private_key.DeepCopy()},
                {new Pchp.Core.IntStringKey ("emp_patient_id"), user_id.GetValue().DeepCopy()}
            };
            string json_string = JsonSerialization.json_encode(@__ctx, array);
            // json_encode signals failure with null, which is mapped to PHP false as PHP's own
            // json_encode would return.
            PhpValue json_data = json_string != null ? (PhpValue) json_string : PhpValue.False;
            var path = (PhpValue)(PhpPath.dirname(@__ctx.RootPath + Operators.NormalizePath(@"/src/HealthDataManager.php")) + "/patient_qr" + "/" + institution.ToString(@__ctx) + "/" + user_id.ToString(@__ctx));
            // Sets storage_path to the patient's directory, which is the location passed to the QR
            // generator below.
            this._setStorageDirectory(path);
            // gzdeflate produces raw deflate data without a gzip header; a null result is mapped
            // to false in the next line.
            PhpString gzCompressedString = Zlib.gzdeflate(Pchp.Core.Convert.ToPhpString(json_data, @__ctx).ToBytes(@__ctx), -1);
            PhpValue compressed_data = !PhpString.IsNull(gzCompressedString) ? (PhpValue) gzCompressedString : PhpValue.False;
            PhpValue qr = CallMethod(qrcode_instance, "base64UrlEncode", compressed_data);
            PhpValue phpQrCode;
            phpQrCode = CallMethod(qrcode_instance, "generatePrivateKeyQRCode", qr, storage_path);

            return phpQrCode.DeepCopy();

        }catch(Pchp.Library.Spl.Exception ex){
            // Re-throws only the message, so the exception code and the previous exception are not
            // carried over.
            throw new Pchp.Library.Spl.Exception (ex.getMessage(), 0L, null);
        }
    }

    /// <summary>
    /// Returns the patient's encryption pair as private_key and public_key, or an empty array when
    /// the service has no row for the patient.
    /// </summary>
    public virtual PhpValue getEncKeyPair(PhpValue user_id)
    {
        PhpValue isValidUserID = CallMethod(this.validator_instance, "isValidUserID", user_id);
        if (!isValidUserID.ToBoolean())
        {
            throw new Pchp.Library.Spl.Exception("Invalid patient id", 0L, null);
        }

        try
        {
            // The request type "getEncKeyPair" makes a missing row come back as an empty array,
            // which is handled below.
            PhpValue data = this._fetchJWEKeys(user_id, (PhpValue)("getEncKeyPair"));

            if(Variables.count(data) > 0){
                // The private key is read from pem_list entry 0 and the public key from entry 1,
                // so the service's ordering matters.
                PhpValue private_key = GetField(Operators.GetItemValue(data, (PhpValue)0L, false), "private_key").GetValue().DeepCopy();

                PhpValue public_key = GetField(Operators.GetItemValue(data, (PhpValue)1L, false), "public_key").GetValue().DeepCopy();

                return new PhpArray(2){
                    { new Pchp.Core.IntStringKey ("private_key"), private_key.DeepCopy()},
                    { new Pchp.Core.IntStringKey ("public_key"), public_key.DeepCopy()},
                };
            }

            return PhpArray.NewEmpty();
        }catch(Pchp.Library.Spl.Exception ex){
            throw new Pchp.Library.Spl.Exception (ex.getMessage(), 0L, null);
        }
    }

    /// <summary>
    /// Deletes the patient's JWE pair for this institution. The patient id is posted without
    /// validation, unlike the other patient methods.
    /// </summary>
    public virtual PhpValue deleteEncKeyPair(PhpValue user_id)
    {
        try
        {
            PhpValue result = CallMethod(client, "request", "POST", (PhpValue)(endpoint.ToString(@__ctx) + "/qr-library/del-key-pair"), new PhpArray(1) {
                            {
                                new Pchp.Core.IntStringKey ("form_params"),
                                new PhpArray(3) {
                                    {
                                        new Pchp.Core.IntStringKey ("emr_patient_id"),
                                        user_id.DeepCopy()
                                    },
                                    {
                                        new Pchp.Core.IntStringKey ("jose_type"),
                                        "JWE"
                                    },
                                    {
                                        new Pchp.Core.IntStringKey ("institution_id"),
                                        institution.GetValue().DeepCopy()
                                    }
                                }
                            }
                          });

            return PhpValue.Null;

        }catch(Pchp.Library.Spl.Exception ex){
            PhpValue response = CallMethod(PhpValue.FromClass(ex), "getResponse");

            PhpValue body_string = (PhpValue) (new PhpString (Pchp.Core.Convert.ToPhpString(CallMethod(response, "getBody"), @__ctx)));

            PhpValue error_msg = JsonSerialization.json_decode(@__ctx, Pchp.Core.Convert.ToPhpString(body_string, @__ctx));

            throw new Pchp.Library.Spl.Exception (GetField(error_msg, "message").ToString(@__ctx), 0L, null);
        }
    }

    /// <summary>
    /// Every late-bound call goes through this helper: HTTP requests, response bodies, validator
    /// checks and QR generation. It resolves the method by name on the wrapped object and invokes
    /// it in this context.
    /// </summary>
    PhpValue CallMethod(PhpValue target, string name, params PhpValue[] args)
    {
        return PhpCallback.Create(target.Object, name).Invoke(@__ctx, args);
    }

    /// <summary>
    /// Converts the value to an array before the key lookup, so decoded JSON objects and plain
    /// arrays are read the same way.
    /// </summary>
    static PhpValue GetField(PhpValue obj, string name)
    {
        return obj.ToArray().GetItemValue(new Pchp.Core.IntStringKey(name));
    }
    #endregion
}
#endregion
