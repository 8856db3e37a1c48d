/*
 * An internal Exception subclass that carries only a message.
 */
using System;
namespace Scriptorium
{
    internal class JsonParserException
        : System.Exception
    {
        internal JsonParserException(string message) : base (message)
        {

        }
    }
}
