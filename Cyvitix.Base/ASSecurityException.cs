/*
 * Message-only application exception that RSAPubkey throws for disposal and block-size errors.
 */
using System;

namespace Cyvitix.Base
{
    [Serializable]
    public class ASSecurityException : System.ApplicationException
    {
        public ASSecurityException(string err) : base(err) { }
    }
}
