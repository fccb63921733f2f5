using System;

/// <summary>
/// An error raised while a program runs; a try/catch in the program receives its message.
/// </summary>
internal sealed class CbVmRuntimeException : Exception
{
    internal CbVmRuntimeException(string message)
        : base(message)
    {
    }
}
