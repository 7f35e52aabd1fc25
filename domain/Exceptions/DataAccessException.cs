using System;

namespace Brarovo.Card.Domain.Exceptions
{
    /// <summary>
    /// A storage failure; FrontMessage is the text for the user, when there is one.
    /// </summary>
    public class DataAccessException : Exception
    {
        public DataAccessException(string message, string frontMessage = null, Exception innerException = null)
            : base(message, innerException)
        {
            FrontMessage = frontMessage;
        }

        public string FrontMessage { get; private set; }
    }
}
