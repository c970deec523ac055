// Stand-in for the licence data that the state server reads. The stand-in CryptoProvider never
// returns one.
using System;

namespace StateMirror.Core
{
    public class RegistrationData
    {
        DateTime _expirationDate;
        int _maxServerCount;

        public DateTime ExpirationDate
        {
            get { return _expirationDate; }
        }

        public int MaxServerCount
        {
            get { return _maxServerCount; }
        }
    }
}
