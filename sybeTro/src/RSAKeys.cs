/*
 * Carries an RSA modulus and exponents as decimal strings, which callers parse with
 * BigInteger.TryParse before use.
 */
namespace sybeTro
{
    /// <summary>
    /// RSA 金鑰數值
    /// </summary>
    public struct RSAKeys
    {
        public string Modulus;
        public string PublicKey;
        public string PrivateKey;

        public RSAKeys(string modulus, string publickey, string privatekey)
        {
            Modulus = modulus;
            PublicKey = publickey;
            PrivateKey = privatekey;
        }
    }
}
