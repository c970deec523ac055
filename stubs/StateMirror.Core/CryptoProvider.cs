// Stand-in for the licence decoder that the state server calls. It refuses every licence file,
// so the server always runs in its limited mode; no key is made for it.
namespace StateMirror.Core
{
    public class CryptoProvider
    {
        public RegistrationData Decrypt(string licence)
        {
            throw new StateMirrorException("The licence file could not be verified.");
        }
    }
}
