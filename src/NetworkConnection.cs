/*
 * Exposes static read-only connection facts. With no setter or initializer, each property keeps
 * its type's default: the strings read null and the bools read false.
 */
using System;
using Windows.Foundation;
using Windows.Storage;

namespace Scriptorium
{
    public sealed class NetworkConnection
    {
        public NetworkConnection() { }

        public static string Description { get; }
        public static string DescriptionForUnrestrictedConnection { get; }
        public static bool IsConnected { get; }
        public static bool IsMetered { get; }
        public static bool IsUnmetered { get; }
        public static string Name { get; }
        public static string Type { get; }
    }
}
