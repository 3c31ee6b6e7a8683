/*
 * Exception type that carries only a message string.
 */
using System;

namespace SolviTra.Core.Infrastructure.Helpers
{
    public class XmlHelperException : Exception
    {
        public XmlHelperException(string message) : base(message)
        {
        }
    }
}
