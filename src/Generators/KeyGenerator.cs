using System;
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Utilities;
using Org.BouncyCastle.Security;

namespace JALREREN.Electron.Wrapper.Generators
{
    public class KeyData
    {
        /// <summary>OpenSSH private key text.</summary>
        public string PrivateKey { get; set; }
        /// <summary>The "ssh-ed25519 ..." line.</summary>
        public string PublicKey { get; set; }
    }

    public static class KeyGenerator
    {
        public static KeyData GenerateEd25519Key()
        {
            Ed25519KeyPairGenerator generator = new Ed25519KeyPairGenerator();
            generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            var pair = generator.GenerateKeyPair();
            string privateBlob = Convert.ToBase64String(OpenSshPrivateKeyUtilities.EncodePrivateKey(pair.Private));
            StringBuilder privateKey = new StringBuilder("-----BEGIN OPENSSH PRIVATE KEY-----\n");
            for (int i = 0; i < privateBlob.Length; i += 70)
            {
                privateKey.Append(privateBlob, i, Math.Min(70, privateBlob.Length - i)).Append('\n');
            }
            privateKey.Append("-----END OPENSSH PRIVATE KEY-----\n");
            return new KeyData
            {
                PrivateKey = privateKey.ToString(),
                PublicKey = "ssh-ed25519 " + Convert.ToBase64String(OpenSshPublicKeyUtilities.EncodePublicKey(pair.Public))
            };
        }
    }
}
