// Stand-in for the ASCOM Platform's exceptions that a driver throws to its client.
using System;

namespace ASCOM
{
    /// <summary>
    /// This stub sets no HResult. The ASCOM Platform's exceptions each carry an ASCOM error code in
    /// HResult.
    /// </summary>
    public class DriverException : Exception
    {
        public DriverException( string message ) : base( message ) { }
        public DriverException( string message, Exception inner ) : base( message, inner ) { }
    }

    public class NotConnectedException : DriverException
    {
        public NotConnectedException( string message ) : base( message ) { }
    }

    public class InvalidValueException : DriverException
    {
        public InvalidValueException( string message ) : base( message ) { }
    }

    public class InvalidOperationException : DriverException
    {
        public InvalidOperationException( string message ) : base( message ) { }
    }

    public class MethodNotImplementedException : DriverException
    {
        public MethodNotImplementedException( string method ) : base( method + " is not implemented in this driver." ) { }
    }

    public class PropertyNotImplementedException : DriverException
    {
        public PropertyNotImplementedException( string property ) : base( property + " is not implemented in this driver." ) { }
    }
}
