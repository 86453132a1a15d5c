using System;

namespace Brarovo.Front.DeliveryRestrictions.Exceptions
{
    /// <summary>
    /// A call to a front server failed.
    /// </summary>
    public class ServiceException : Exception
    {
        public ServiceException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The front server is not available, so no call was made.
    /// </summary>
    public class ServiceConnectionException : ServiceException
    {
        public ServiceConnectionException(string message) : base(message)
        {
        }
    }
}
