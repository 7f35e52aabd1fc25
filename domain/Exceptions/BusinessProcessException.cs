using System;

namespace Brarovo.Card.Domain.Exceptions
{
    /// <summary>
    /// A broken business rule; FrontMessage is the text for the user, when there is one.
    /// </summary>
    public class BusinessProcessException : Exception
    {
        public BusinessProcessException(string message, Exception innerException)
            : this(message, null, innerException)
        {
        }

        public BusinessProcessException(string message, string frontMessage = null, Exception innerException = null)
            : base(message, innerException)
        {
            FrontMessage = frontMessage;
        }

        public string FrontMessage { get; private set; }
    }
}
