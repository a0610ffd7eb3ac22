/*
 * An exception with no message or fields; only its type carries meaning.
 */
using System;

namespace SybeRo
{
	class UserCanceledException : Exception
	{
		public UserCanceledException()
		{
		}
	}
}
