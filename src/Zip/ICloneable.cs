/*
 * Declares a single Clone method that returns an Object.
 */
using System;

namespace Scriptorium.Zip
{
    interface ICloneable
    {
        Object Clone();
    }
}
