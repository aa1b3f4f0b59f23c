/*
 * String constants naming the two crypto library options.
 */
namespace Allabex.Smev3Consumer.Addin
{
    public class SmevCryptoLib
    {
        public const string CRYPTOPRO = "CRYPTOPRO";
        public const string WINCRYPTO = "WINCRYPTO";
    }
}
