using System;

namespace ProSightPC.Shared
{
    /// <summary>
    /// An error of this library that a user can act on, such as a missing warehouse file.
    /// </summary>
    public class ProSightException : Exception
    {
        public ProSightException(string message)
            : base(message)
        {
        }
    }
}
