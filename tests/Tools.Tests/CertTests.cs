/*
 * Runs the certificate tool end to end as a separate process and checks its exit codes, its
 * printed text, the PEM files it writes and the CurrentUser Root store it fills. xUnit creates a
 * new instance for each test, so each test gets its own HOME and output folder, and Dispose
 * removes both. Run is the only way the tests reach the tool. PathOf, Load and StoreThumbprints
 * then inspect what it left behind. One test calls X509CertificateGenerator directly instead of
 * launching the tool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Tools.Tests
{
    // Runs the built tools.dll as its own process, with HOME set to a fresh folder so that
    // the CurrentUser store (kept under $HOME/.dotnet on Linux) starts empty.
    public class CertTests : IDisposable
    {
        /// <summary>
        /// Both folders are created when the instance is built, so no test sees another test's
        /// files or store entries.
        /// </summary>
        private readonly string _home = Directory.CreateTempSubdirectory("tools-home-").FullName;
        private readonly string _dir = Directory.CreateTempSubdirectory("tools-certs-").FullName;

        public void Dispose()
        {
            // Deletes recursively, so whatever the tool wrote under HOME or the output folder goes
            // too.
            Directory.Delete(_home, true);
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Splits the arguments on spaces, so no single argument can contain a space. Each {dir}
        /// placeholder becomes the test's output folder. An empty string passes no arguments, which
        /// the help test uses to get the top-level usage text.
        /// </summary>
        private (int Exit, string Out, string Err) Run(string args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "tools.dll"));
            foreach (var arg in args.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                start.ArgumentList.Add(arg.Replace("{dir}", _dir));
            }
            // Points HOME at the temporary folder so the tool's CurrentUser store writes land
            // there and not in the real user profile.
            start.Environment["HOME"] = _home;
            using var process = Process.Start(start)!;
            // Reads stdout asynchronously while stderr is read synchronously, so the child cannot
            // block on a full pipe while the other stream is being drained.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEnd();
            // The process must have exited before ExitCode can be read.
            process.WaitForExit();
            return (process.ExitCode, stdout.Result, stderr);
        }

        private string PathOf(string name) => Path.Combine(_dir, name);

        private X509Certificate2 Load(string name) => X509CertificateLoader.LoadCertificateFromFile(PathOf(name));

        // The thumbprints of the certificates in the CurrentUser Root store under this HOME.
        private string[] StoreThumbprints()
        {
            // On Linux, .NET keeps the CurrentUser Root store as one file per certificate here.
            // The file names without their extension are taken as the thumbprints. If the folder
            // is missing, the store counts as empty.
            var root = Path.Combine(_home, ".dotnet", "corefx", "cryptography", "x509stores", "root");
            return Directory.Exists(root) ? Directory.GetFiles(root).Select(f => Path.GetFileNameWithoutExtension(f)).ToArray() : [];
        }

        [Fact]
        public void HelpListsCommandsOptionsAndFlags()
        {
            var top = Run("");
            Assert.Equal(0, top.Exit);
            Assert.Contains("cert    Certificate management commands", top.Out);

            var enroll = Run("cert enroll -h");
            foreach (var name in new[] { "-p, --path", "-s, --store", "-e, --expires", "-f, --force", "-v, --verbose" })
            {
                Assert.Contains(name, enroll.Out);
            }
        }

        [Fact]
        public void EnrollWritesCaSignedLocalhostPairAndTrustsCa()
        {
            var result = Run("cert enroll --path {dir} --store user");
            Assert.Equal(0, result.Exit);
            Assert.Contains("Certificate enrolled successfully.", result.Out);

            var ca = Load("ca.pem");
            // The leaf's private key is in its own file, so the certificate and the key are loaded
            // together to check that they pair up.
            var leaf = X509Certificate2.CreateFromPemFile(PathOf("cert.pem"), PathOf("cert.key"));
            Assert.True(leaf.HasPrivateKey);
            Assert.Equal(ca.Subject, leaf.Issuer);
            var san = leaf.Extensions.OfType<X509SubjectAlternativeNameExtension>().Single();
            Assert.Contains("localhost", san.EnumerateDnsNames());
            Assert.Contains("127.0.0.1", san.EnumerateIPAddresses().Select(ip => ip.ToString()));

            using var chain = new X509Chain();
            // Trusts only the CA the tool wrote, not the system roots, so the chain builds only if
            // that CA really issued the leaf. Revocation checking is off because these
            // certificates have no revocation data.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            Assert.True(chain.Build(leaf));

            // The store must hold exactly one entry, the written CA, and nothing else.
            Assert.Equal([ca.Thumbprint], StoreThumbprints());
        }

        [Fact]
        public void LeafFromOlderCaEndsNoLaterThanCa()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=Old CA", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as a CA without a path length limit, with the extension
            // flagged critical.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            // The CA began two years ago and has one year left. A leaf lasting more than a year
            // would outlive it, so the assertion expects the leaf to end exactly when the CA does.
            using var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddYears(-2), DateTimeOffset.UtcNow.AddYears(1));

            var leaf = X509CertificateGenerator.CreateLeafCertificate(ca, out _);
            Assert.Equal(ca.NotAfter, leaf.NotAfter);
        }

        [Fact]
        public void InfoPrintsCertificatesOrWhatIsMissing()
        {
            // With an empty folder, info is expected to name each of the three missing files
            // separately.
            var empty = Run("cert info --path {dir} --store user");
            Assert.Contains("CA certificate file not found.", empty.Out);
            Assert.Contains("Leaf certificate file not found.", empty.Out);
            Assert.Contains("Leaf certificate private key file not found.", empty.Out);

            Run("cert enroll --path {dir} --store user");
            var info = Run("cert info --path {dir} --store user");
            Assert.Equal(0, info.Exit);
            Assert.Contains("Subject: CN=Fortify Local CA", info.Out);
            Assert.Contains("Subject: CN=localhost", info.Out);
            Assert.Contains("In store: True", info.Out);
            Assert.Contains("Expires in:", info.Out);
            Assert.Contains("Leaf certificate private key file found.", info.Out);
        }

        [Fact]
        public void ClearRemovesFilesAndCaFromStore()
        {
            Run("cert enroll --path {dir} --store user");
            Assert.Single(StoreThumbprints());

            var result = Run("cert clear --path {dir} --store user");
            Assert.Equal(0, result.Exit);
            Assert.Empty(Directory.GetFiles(_dir));
            Assert.Empty(StoreThumbprints());
        }

        [Fact]
        public void EnrollKeepsValidPairUnlessForcedOrExpiringSooner()
        {
            Run("cert enroll --path {dir} --store user");
            var first = File.ReadAllText(PathOf("cert.pem"));

            var again = Run("cert enroll --path {dir} --store user");
            Assert.Contains("Certificate already exists and is valid.", again.Out);
            Assert.Equal(first, File.ReadAllText(PathOf("cert.pem")));

            // Each option must replace the valid pair from the first enroll. The store should
            // still hold exactly one CA, and it must differ from the previous CA.
            foreach (var option in new[] { "--force", "--expires 1000" })
            {
                var previousCa = Load("ca.pem").Thumbprint;
                // The doubled braces give a literal {dir}, which Run then replaces.
                var result = Run($"cert enroll --path {{dir}} --store user {option}");
                Assert.Contains("Certificate enrolled successfully.", result.Out);
                Assert.Equal([Load("ca.pem").Thumbprint], StoreThumbprints());
                Assert.NotEqual(previousCa, Load("ca.pem").Thumbprint);
            }
        }

        /// <summary>
        /// Every case must leave the output folder empty and the store untouched. Several of them
        /// report the problem with exit code 0, not 1.
        /// </summary>
        [Theory]
        [InlineData("cert enroll --store user", 1, "Option 'path' is required.")]
        [InlineData("cert enroll --path {dir} --store user --expires abc", 1, "'abc'")]
        [InlineData("cert enroll --path {dir}/missing --store user", 1, "Could not find a part of the path")]
        [InlineData("cert enroll --path {dir} --bogus", 0, "Unknown option or flag: --bogus")]
        [InlineData("cert enroll -p", 0, "Option -p requires a value.")]
        [InlineData("cert enroll --path", 0, "Option --path requires a value.")]
        [InlineData("cert bogus", 0, "Unknown command: bogus. Use -h for help.")]
        [InlineData("cert clear --path {dir}/missing", 0, "Invalid or missing path to the directory containing certificates.")]
        [InlineData("cert info --path {dir}/missing", 0, "Invalid or missing path to the directory containing certificates.")]
        public void BadInputIsReported(string args, int exit, string message)
        {
            var result = Run(args);
            Assert.Equal(exit, result.Exit);
            // The message may appear on either stream, so both are searched together.
            Assert.Contains(message, result.Out + result.Err);
            Assert.Empty(Directory.GetFiles(_dir));
            Assert.Empty(StoreThumbprints());
        }

        [Fact]
        public void ClearOnReadOnlyMachineStoreFailsUnlessErrorsIgnored()
        {
            Run("cert enroll --path {dir} --store user");

            // Clearing through the machine store is expected to fail here. Without --ignore-errors
            // the tool exits with 1 and keeps all three files.
            var failed = Run("cert clear --path {dir} --store machine");
            Assert.Equal(1, failed.Exit);
            Assert.Contains("Failed to remove CA certificate from the store", failed.Err);
            Assert.Equal(3, Directory.GetFiles(_dir).Length);

            // With --ignore-errors the same failure is still printed, but the tool exits with 0
            // and the files are removed.
            var ignored = Run("cert clear --path {dir} --store machine --ignore-errors");
            Assert.Equal(0, ignored.Exit);
            Assert.Contains("Failed to remove CA certificate from the store", ignored.Err);
            Assert.Empty(Directory.GetFiles(_dir));
        }
    }
}
