/*
 * Stand-in for the ASCOM platform's exception types (no package registry serves them here): the
 * ones the driver throws, with the constructors it uses. All derive from DriverException.
 */
using System;

namespace ASCOM
{
    public class DriverException : Exception
    {
        public DriverException(string message) : base(message) { }

        public DriverException(string message, Exception inner) : base(message, inner) { }
    }

    public class NotConnectedException : DriverException
    {
        public NotConnectedException(string message) : base(message) { }
    }

    public class ParkedException : DriverException
    {
        public ParkedException(string message) : base(message) { }
    }

    public class ValueNotSetException : DriverException
    {
        public ValueNotSetException(string message) : base(message) { }
    }

    public class InvalidValueException : DriverException
    {
        public InvalidValueException(string message) : base(message) { }

        /// <summary>
        /// Names the property or method, the value it was given and the range it takes.
        /// </summary>
        public InvalidValueException(string propertyOrMethod, string value, string range)
            : base(propertyOrMethod + " - '" + value + "' is an invalid value. The valid range is: " + range + ".") { }
    }

    public class PropertyNotImplementedException : DriverException
    {
        public PropertyNotImplementedException(string property, bool accessorSet)
            : base("Property " + property + " " + (accessorSet ? "write" : "read") + " is not implemented in this driver.") { }
    }

    public class MethodNotImplementedException : DriverException
    {
        public MethodNotImplementedException(string method) : base("Method " + method + " is not implemented in this driver.") { }
    }

    public class ActionNotImplementedException : DriverException
    {
        public ActionNotImplementedException(string action) : base("Action " + action + " is not implemented by this driver.") { }
    }
}
