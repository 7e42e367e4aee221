/*
 * Holds support types for the QR library namespace: an ArgumentException subtype for oversized
 * data, and a null guard that returns its argument so it can wrap an expression.
 */
using System;

namespace Net.Codecrete.QrCodeGenerator
{
    /// <summary>Texto grande demais para o QR solicitado.</summary>
    public class DataTooLongException : ArgumentException
    {
        public DataTooLongException(string message) : base(message) { }
    }

    internal class Objects
    {
        internal static T RequireNonNull<T>(T arg)
        {
            if (arg == null) throw new ArgumentNullException();
            return arg;
        }
    }
}
