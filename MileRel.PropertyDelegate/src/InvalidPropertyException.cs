/*
 * Exception raised by the property delegates when a get or set has no usable member or accessor.
 */
using System;

[System.Serializable]
public class InvalidPropertyException : System.Exception
{
    public InvalidPropertyException( string message ) : base( message )
    { }
}
