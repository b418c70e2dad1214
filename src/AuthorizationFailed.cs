using System;

namespace GoogleLib.Service
{
    /// <summary>
    /// Thrown when signing in fails; the message explains the cause to the user.
    /// </summary>
    public class AuthorizationFailed : Exception
    {
        // Constructor calling base class. Don't remove!
        public AuthorizationFailed(string message)
            : base(message)
        {
        }
    }
}
