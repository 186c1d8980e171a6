using System;

namespace ProSightPC.Shared
{
    /// <summary>
    /// Thrown by the database managers when a connection or query fails; the original failure is
    /// kept as the inner exception.
    /// </summary>
    public class DatabaseException : Exception
    {
        public DatabaseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
