/*
 * Command-line entry point for a cert command with enroll, clear and info subcommands. These
 * manage a local CA and a localhost leaf certificate, kept as three PEM files in one directory,
 * with the CA also placed in the Root store of the chosen location. Each action sets the shared
 * Verbose switch first so Debug knows whether to print. Enroll reuses the files while the leaf has
 * enough days left; otherwise it generates new ones, trusts the new CA and drops the previous one.
 * Clear undoes this, info reports it, and exceptions escaping an action go to standard error with
 * exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Formats.Asn1;

namespace Tools
{
	internal class Program
	{
		/// <summary>
		/// File names shared by enroll, clear and info; each resolves them against the --path
		/// directory.
		/// </summary>
		private static readonly string caCertificateName = "ca.pem";
		private static readonly string leafCertificateName = "cert.pem";
		private static readonly string leafCertificatePrivateKeyName = "cert.key";
		/// <summary>
		/// Set by each action from the verbose flag and read only by Debug.
		/// </summary>
		private static bool Verbose { get; set; }

		static void Main(string[] args)
		{
			var parser = new CommandParser();
			var app = new Command("tools", "Fortiy tools")
				.AddCommand(new Command("cert", "Certificate management commands")
					.AddCommand(new Command("enroll", "Enroll a new certificate")
						.AddOption("path", "p", "Path to the directory containing certificates")
						.AddOption("store", "s", "Certificate store type (user, machine). Default is machine")
						.AddFlag("force", "f", "Overwrite existing certificates")
						.AddOption("expires", "e", "Days until certificate expires. Default is 90")
						.SetAction(context =>
						{
							Verbose = context.HasFlag("verbose");
							// GetOption throws when --path is missing; Main's catch reports it and
							// exits with code 1.
							var path = context.GetOption("path");
							// Any store value other than "user" selects LocalMachine.
							var storeLocation = context.GetOptionDefault("store", "machine") == "user" ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;
							var force = context.HasFlag("force");
							// The generic default converts the string with Convert.ChangeType, so
							// --expires abc throws a FormatException into Main's catch.
							var minimumValidityDays = context.GetOptionDefault("expires", 90);
							EnrollCertificate(path, storeLocation, force, minimumValidityDays);
						})
					)
					.AddCommand(new Command("clear", "Remove certificates from the store and files from the directory")
						.AddOption("store", "s", "Certificate store type (user, machine). Default is machine")
						.AddOption("path", "p", "Path to the directory containing certificates")
						.AddFlag("ignore-errors", "Ignore errors during certificate removal")
						.SetAction(context =>
						{
							Verbose = context.HasFlag("verbose");
							var storeLocation = context.GetOptionDefault("store", "machine") == "user" ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;
							var path = context.GetOption("path");
							var ignoreErrors = context.HasFlag("ignore-errors");
							// The path can still be empty, since an empty string after -p is
							// accepted as a value.
							if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
							{
								Error("Invalid or missing path to the directory containing certificates.");
								return;
							}
							RemoveCertificates(storeLocation, path, ignoreErrors);
						})
					)
					.AddCommand(new Command("info", "Get information about certificates from the store and files from the directory")
						.AddOption("store", "s", "Certificate store type (user, machine). Default is machine")
						.AddOption("path", "p", "Path to the directory containing certificates")
						.SetAction(context =>
						{
							Verbose = context.HasFlag("verbose");
							var storeLocation = context.GetOptionDefault("store", "machine") == "user" ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;
							var path = context.GetOption("path");
							if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
							{
								Error("Invalid or missing path to the directory containing certificates.");
								return;
							}
							InfoCertificates(storeLocation, path);
						})
					)
				)
			;

			try
			{
				// Actions run synchronously inside Parse, so exceptions from certificate or file
				// work land in the catch below.
				parser.Parse(args, app);
			}
			catch (Exception ex)
			{
				Error(ex.Message);
				Environment.Exit(1);
			}
		}

		/// <summary>
		/// Normal output goes to standard output and errors to standard error, so the two streams
		/// can be separated.
		/// </summary>
		private static void Info(string message)
		{
			Console.WriteLine(message);
		}

		private static void Error(string message)
		{
			Console.Error.WriteLine(message);
        }

		/// <summary>
		/// Ends the process with exit code 1, so nothing after a Fail call in the caller runs.
		/// </summary>
		private static void Fail(string message)
		{
			Error(message);
			Environment.Exit(1);
		}

        private static void Debug(string message)
        {
			// Skipped unless the running action set Verbose.
			if (!Verbose) return;
            Console.WriteLine(message);
        }

        private static bool CheckCertificateExpiration(X509Certificate2 certificate, int minimumValidityDays)
        {
            // Days are rounded before the strict comparison. E.g. with 90.4 days left and a
            // minimum of 90, rounding gives 90, and 90 > 90 is false, so renewal happens. NotAfter
            // is in local time, matching DateTime.Now.
            double expirationDays = Math.Round((certificate.NotAfter - DateTime.Now).TotalDays);
			bool result = expirationDays > minimumValidityDays;
            Debug($"Certificate expires in {expirationDays} days. Expecting at least {minimumValidityDays} days. Status: {(result ? "OK" : "EXPIRED")}");
            return result;
        }

        internal static void EnrollCertificate(string outPath, StoreLocation storeLocation, bool force, int minimumValidityDays)
        {
            // Stays null unless all three files exist, so a CA trusted by a run whose files are
            // partly gone is not removed from the store.
            X509Certificate2? currentCaCertificate = null;
            var caCertificatePath = Path.Combine(outPath, caCertificateName);
            var leafCertificatePath = Path.Combine(outPath, leafCertificateName);
            var leafCertificatePrivateKeyPath = Path.Combine(outPath, leafCertificatePrivateKeyName);
            if (File.Exists(caCertificatePath) && File.Exists(leafCertificatePath) && File.Exists(leafCertificatePrivateKeyPath))
            {
                // The existing CA is loaded only so it can be removed from the store after a
                // successful re-enrollment.
                currentCaCertificate = new X509Certificate2(caCertificatePath);
                X509Certificate2 existingLeafCertificate = new X509Certificate2(leafCertificatePath);
                // With force the validity check is skipped and new certificates are always
                // generated.
                if (!force)
                {
                    if (CheckCertificateExpiration(existingLeafCertificate, minimumValidityDays))
                    {
                        Info("Certificate already exists and is valid.");
                        return;
                    }
                }
            }

            Info("Enrolling certificates...");
            // The CA is regenerated on every enrollment, and the leaf is signed with its private
            // key.
            X509Certificate2 caCertificate = X509CertificateGenerator.CreateCaCertificate();
            X509Certificate2 leafCertificate = X509CertificateGenerator.CreateLeafCertificate(caCertificate, out RSA key);

            // Exporting as Cert writes the certificate only; the leaf key is exported separately
            // below in PKCS#8 form.
            string caCertificatePem = PemConverter.Encode(caCertificate.Export(X509ContentType.Cert), "CERTIFICATE");
            string leafCertificatePem = PemConverter.Encode(leafCertificate.Export(X509ContentType.Cert), "CERTIFICATE");
            string leafCertificatePrivateKeyPem = PemConverter.Encode(ExportPrivateKeyPkcs8(key), "PRIVATE KEY");

            // The CA is trusted before the files are written, and the catch below rolls that back
            // if any write fails.
            X509Store store = new X509Store(StoreName.Root, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            store.Add(caCertificate);
            Debug($"CA certificate added to \"{store.Name}\" store in {store.Location} location.");
            Debug($"Writing CA certificate to {caCertificatePath}");
            Debug($"Writing leaf certificate to {leafCertificatePath}");
            Debug($"Writing leaf certificate private key to {leafCertificatePrivateKeyPath}");
            try
            {
                File.WriteAllText(caCertificatePath, caCertificatePem);
                File.WriteAllText(leafCertificatePath, leafCertificatePem);
                File.WriteAllText(leafCertificatePrivateKeyPath, leafCertificatePrivateKeyPem);
            }
            catch
            {
                // Don't leave the new CA trusted without its files
                store.Remove(caCertificate);
                // Rethrowing lets Main print the error and exit with code 1.
                throw;
            }
            // The old CA is removed only after all files are written, so a failed write leaves the
            // previous trust in place.
            if (currentCaCertificate != null)
            {
                store.Remove(currentCaCertificate);
            }
            store.Close();
            Info("Certificate enrolled successfully.");
        }

        private static void RemoveCertificates(StoreLocation storeLocation, string path, bool ignoreErrors)
        {
            var caCertificatePath = Path.Combine(path, caCertificateName);

            // Remove CA certificate from the store
            if (File.Exists(caCertificatePath))
            {
                try
                {
                    // Removal targets only the certificate read from ca.pem; other certificates in
                    // the store are left alone.
                    X509Store store = new X509Store(StoreName.Root, storeLocation);
                    store.Open(OpenFlags.ReadWrite);
                    // Loading happens inside the try, so an unreadable ca.pem also counts as a
                    // removal failure.
                    X509Certificate2 caCertificate = new X509Certificate2(caCertificatePath);
                    store.Remove(caCertificate);
                    Debug($"CA certificate removed from \"{store.Name}\" store in {store.Location} location.");
                    store.Close();
                }
                catch (Exception ex)
                {
					var message = $"Failed to remove CA certificate from the store: {ex.Message}";
					// With ignoreErrors the message is logged and work continues; otherwise Fail
					// exits at once and the files are not deleted.
					if (ignoreErrors)
					{
						Error(message);
					}
					else
					{ 
						Fail(message);
					}
                }
            }
            else
            {
                Debug($"CA certificate file {caCertificatePath} not found. Skipping removal from the store.");
            }

            // Remove files
            string[] filesToRemove = { caCertificateName, leafCertificateName, leafCertificatePrivateKeyName };
            // Each file is handled on its own, so a missing one is only noted at debug level.
            foreach (var fileName in filesToRemove)
            {
                var filePath = Path.Combine(path, fileName);
                if (File.Exists(filePath))
                {
                    try
                    {
                        File.Delete(filePath);
                        Debug($"File {filePath} removed.");
                    }
                    catch (Exception ex)
                    {
                        var message = $"Failed to remove file {filePath}: {ex.Message}";
                        // Without ignoreErrors, a failed delete exits before the remaining files
                        // are tried.
                        if (ignoreErrors)
                        {
                            Error(message);
                        }
                        else
                        {
                            Fail(message);
                        }
                    }
                }
                else
                {
                    Debug($"File {filePath} not found.");
                }
            }

            // Printed even when errors were ignored above.
            Info("Certificates removed successfully.");
        }

        private static void PrintCertificate(X509Certificate2 certificate, string name)
        {
            Info($"{name} certificate:");
            Info($"  Subject: {certificate.Subject}");
            Info($"  Issuer: {certificate.Issuer}");
            Info($"  Valid from: {certificate.NotBefore}");
            Info($"  Valid to: {certificate.NotAfter}");
            Info($"  Thumbprint: {certificate.Thumbprint}");
        }

        private static void InfoCertificates(StoreLocation storeLocation, string path)
        {
            var caCertificatePath = Path.Combine(path, caCertificateName);
            // The three files are reported independently; a missing one prints a not-found line
            // and the other checks still run.
            if (File.Exists(caCertificatePath))
            {
                X509Certificate2 caCertificate = new X509Certificate2(caCertificatePath);
                PrintCertificate(caCertificate, "CA");
                X509Store store = new X509Store(StoreName.Root, storeLocation);
                store.Open(OpenFlags.ReadOnly);
                // Passing validOnly false matches the thumbprint even when the certificate would
                // not validate, e.g. an expired CA.
                var foundCertificates = store.Certificates.Find(X509FindType.FindByThumbprint, caCertificate.Thumbprint, false);
                Info($"  In store: {foundCertificates.Count > 0}");
                store.Close();
            }
            else
            {
                Info("CA certificate file not found.");
            }

            var leafCertificatePath = Path.Combine(path, leafCertificateName);
            if (File.Exists(leafCertificatePath))
            {
                X509Certificate2 leafCertificate = new X509Certificate2(leafCertificatePath);
                PrintCertificate(leafCertificate, "Leaf");
                // Uses the same rounding as CheckCertificateExpiration; an expired leaf shows a
                // negative count.
                var expirationDays = Math.Round((leafCertificate.NotAfter - DateTime.Now).TotalDays);
                Info($"  Expires in: {expirationDays} days");
            }
            else
            {
                Info("Leaf certificate file not found.");
            }

            var leafCertificatePrivateKeyPath = Path.Combine(path, leafCertificatePrivateKeyName);
            if (File.Exists(leafCertificatePrivateKeyPath))
            {
                // Only presence is checked; the key file is not read or matched to the leaf.
                Info("Leaf certificate private key file found.");
            }
            else
            {
                Info("Leaf certificate private key file not found.");
            }
        }

        /// <summary>
        /// Builds a PKCS#8 PrivateKeyInfo by hand. It is an outer SEQUENCE of version, algorithm
        /// identifier and an OCTET STRING wrapping the PKCS#1 RSAPrivateKey SEQUENCE, all DER
        /// encoded so PemConverter can label it PRIVATE KEY.
        /// </summary>
        private static byte[] ExportPrivateKeyPkcs8(RSA rsa)
        {
            // Create an ASN.1 writer
            var writer = new AsnWriter(AsnEncodingRules.DER);
            // Every Push must be closed by a matching Pop in reverse order before Encode is
            // called.
            writer.PushSequence();


            // Write version
            writer.WriteInteger(0);

            // Write algorithm identifier
            writer.PushSequence();
            writer.WriteObjectIdentifier("1.2.840.113549.1.1.1"); // rsaEncryption OID
            writer.WriteNull();
            writer.PopSequence();

            // Write privateKey (octet string containing RSAPrivateKey)
            writer.PushOctetString();

            writer.PushSequence();
            RSAParameters parameters = rsa.ExportParameters(true);
            // Version 0 of the inner RSAPrivateKey, separate from the outer PrivateKeyInfo version
            // written above.
            writer.WriteInteger(0);
            writer.WriteIntegerUnsigned(parameters.Modulus!);
            writer.WriteIntegerUnsigned(parameters.Exponent!);
            // RSAParameters pads D, DP, DQ and InverseQ to fixed lengths, so they can start with
            // zero bytes. Trimming them keeps each INTEGER in the minimal form DER requires.
            writer.WriteIntegerUnsigned(parameters.D!.AsSpan().TrimStart((byte)0));
            writer.WriteIntegerUnsigned(parameters.P!);
            writer.WriteIntegerUnsigned(parameters.Q!);
            writer.WriteIntegerUnsigned(parameters.DP!.AsSpan().TrimStart((byte)0));
            writer.WriteIntegerUnsigned(parameters.DQ!.AsSpan().TrimStart((byte)0));
            writer.WriteIntegerUnsigned(parameters.InverseQ!.AsSpan().TrimStart((byte)0));
            writer.PopSequence();

            writer.PopOctetString();

            // Closes the outer PrivateKeyInfo sequence opened first.
            writer.PopSequence();

            // Get the encoded value
            return writer.Encode();
        }
    }
}
