/*
 * Signals a proxy 407; the retry loop clears proxy credentials.
 */
using System;

namespace SybeRo
{
    internal class ProxyAuthenticationFailedException : Exception
    {
        public ProxyAuthenticationFailedException()
            : base()
        {
        }
    }
}
