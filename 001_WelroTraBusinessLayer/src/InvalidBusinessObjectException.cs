using System;

namespace WelroTra.BusinessLayer
{
    /// <summary>
    /// Thrown by the factories when an object breaks its rules; Message holds the broken rules'
    /// descriptions.
    /// </summary>
    public class InvalidBusinessObjectException : Exception
    {
        public InvalidBusinessObjectException(string message)
            : base(message)
        {
        }
    }
}
