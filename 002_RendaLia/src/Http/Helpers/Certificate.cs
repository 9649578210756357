/*
 * Loads a password-protected PKCS#12 certificate from a file. If the file is absent, it first
 * creates a self-signed RSA 2048 server certificate there. On Windows the certificate is built in
 * process with BouncyCastle; elsewhere openssl commands are run. Both generators save the bundle
 * with Pass, which GetCertificate then uses to open it, so the two must stay in step. An existing
 * file is reused unchanged.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using BOSCommon.Helpers.Hardware;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace RendaLia.Http.Helpers {
    using OS = BOSCommon.Helpers.Hardware.OS;
	public static class Certificate {
		static string Pass = "password";

		/// <summary>
		/// Generates only when GetCertificate finds nothing, then reads the result back from disk.
		/// If generation leaves no file, the result is null.
		/// </summary>
		public static X509Certificate2 CreateCertificate(string file, string name) {
			X509Certificate2 cert = GetCertificate(file);
			if (cert==null) {
				if (!BOSCommon.Helpers.Hardware.OS.Mono) {
					GenerateCertificateWindows(file, name);
				}
				else {
					GenerateCertificateMono(file, name);
				}
			}
			// On the Mono path the bundle is written next to file with a .pfx extension, so file
			// must itself end in .pfx to be found here.
			cert=GetCertificate(file);
			return cert;
		}

		/// <summary>
		/// Returns null when the file does not exist. A wrong password or unreadable file throws
		/// from the X509Certificate2 constructor.
		/// </summary>
		public static X509Certificate2 GetCertificate(string fileName) {
			string file = fileName;
			if (File.Exists(file)) {
				X509Certificate2 x509_2 = new X509Certificate2(file, Pass);
				return x509_2;
			}
			return null;
		}

		static void GenerateCertificateWindows(string fileName, string name) {
			// Generating Random Numbers
			SecureRandom random = new SecureRandom(new CryptoApiRandomGenerator());

			// The Certificate Generator
			RsaKeyPairGenerator keyGen = new RsaKeyPairGenerator();
			keyGen.Init(new KeyGenerationParameters(random, 2048));
			AsymmetricCipherKeyPair subjectKeyPair = keyGen.GenerateKeyPair();

			X509V3CertificateGenerator gen = new X509V3CertificateGenerator();

			X509Name certificateName = new X509Name("CN="+name);
			// The serial is a random 120-bit probable prime, and the authority key identifier
			// below reuses it.
			var serialNumber = BigInteger.ProbablePrime(120, random);
			gen.SetSerialNumber(serialNumber);
			gen.SetSubjectDN(certificateName);
			// Subject and issuer are the same name, and the certificate is signed with its own
			// private key, which makes it self-signed.
			gen.SetIssuerDN(certificateName);
			gen.SetNotAfter(DateTime.Now.AddYears(100));
			// The certificate becomes valid a week in the past, which tolerates clock differences
			// between machines.
			gen.SetNotBefore(DateTime.Now.Subtract(new TimeSpan(7, 0, 0, 0)));
			gen.SetPublicKey(subjectKeyPair.Public);
			gen.AddExtension(X509Extensions.AuthorityKeyIdentifier.Id, false, new AuthorityKeyIdentifier(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(subjectKeyPair.Public), new GeneralNames(new GeneralName(certificateName)), serialNumber));
			gen.AddExtension(X509Extensions.SubjectKeyIdentifier.Id, false, new SubjectKeyIdentifier(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(subjectKeyPair.Public)));
			gen.AddExtension(X509Extensions.ExtendedKeyUsage.Id, false, new ExtendedKeyUsage(KeyPurposeID.IdKPServerAuth));
			ISignatureFactory signatureFactory = new Asn1SignatureFactory("SHA256withRSA", subjectKeyPair.Private);

			Org.BouncyCastle.X509.X509Certificate certificate = gen.Generate(signatureFactory);

			// Generating the PFX file
			var pkcs12Store = new Pkcs12StoreBuilder().Build();
			var certEntry = new X509CertificateEntry(certificate);
			pkcs12Store.SetCertificateEntry(name, certEntry);
			// The key entry lists the certificate as its chain under the same alias, pairing key
			// and certificate in the saved bundle.
			pkcs12Store.SetKeyEntry(name, new AsymmetricKeyEntry(subjectKeyPair.Private), new[] { certEntry });

			using (var fileStream = File.Create(fileName)) {
				pkcs12Store.Save(fileStream, Pass.ToCharArray(), new SecureRandom(new CryptoApiRandomGenerator()));
			}

			var sysdir = Environment.SystemDirectory;
			var args = "http delete sslcert ipport=0.0.0.0:" + 443.ToString();
			OS.StartProcess(sysdir + Path.DirectorySeparatorChar.ToString() + "netsh.exe", args, "");
		}


		static void GenerateCertificateMono(string fileName, string certificateName) {
			string path = Path.GetDirectoryName(fileName);
			string filesNoExt = Path.GetFileNameWithoutExtension(fileName);
			string cert_key = path + Path.DirectorySeparatorChar.ToString() + filesNoExt + ".key";
			string cert_crt = path + Path.DirectorySeparatorChar.ToString() + filesNoExt + ".crt";
			string cert_pfx = path + Path.DirectorySeparatorChar.ToString() + filesNoExt + ".pfx";
			// Quotes and backslashes are stripped because the name goes inside the double-quoted
			// -subj argument. A null name gives an empty CN.
			string safeName = (certificateName ?? "").Replace("\"", "").Replace("\\", "");
			// Each command reads files made by the one before: key, then permissions, then
			// self-signed certificate, then the .pfx bundle.
			OS.StartProcess("openssl", "genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out " + cert_key, path);
			OS.StartProcess("chmod", "600 " + cert_key, path);
			OS.StartProcess("openssl", "req -new -sha256 -key "+ cert_key +" -days 11499 -nodes -x509 -subj \"/C=SI/ST=Slovenia/L=Ljubljana/O=Dis/CN="+ safeName+"\" -keyout "+cert_key+" -out "+cert_crt, path);
			OS.StartProcess("openssl", "pkcs12 -export -in " + cert_crt + " -inkey " + cert_key + " -out " + cert_pfx + " -password pass:" + Pass, path);


			// Overwrites the nginx server certificate and key files.
			File.Copy(cert_crt, "/etc/nginx/server.crt", true);
			File.Copy(cert_key, "/etc/nginx/server.key", true);

		}
	}
}
