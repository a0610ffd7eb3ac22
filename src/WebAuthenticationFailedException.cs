/*
 * Signals a login reply with fewer than two cookies.
 */
using System;

namespace SybeRo
{
    internal class WebAuthenticationFailedException : Exception
    {
        public WebAuthenticationFailedException()
            : base()
        {
        }
    }
}
