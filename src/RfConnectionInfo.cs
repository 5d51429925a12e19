/*
 * Holds data for the login server, the world server and the entries of the world list.
 */
using System;

namespace TelteMex
{
    public sealed class RfWorld
    {
        public string Name;
        public ushort Index;
        /// <summary>
        /// Returns Name, so list controls and string conversions show the world's name.
        /// </summary>
        public override string ToString() { return Name; }
    }

    public sealed class RfConnectionInfo
    {
        public string Host=ConnectionDefaults.Host;
        public int Port=ConnectionDefaults.LoginPort;
        public string WorldHost="";
        public ushort WorldPort=ConnectionDefaults.WorldPort;
        public string Nation="RU";

        /// <summary>
        /// Builds an instance from ConnectionDefaults, with WorldHost set to the login host instead
        /// of the empty field default.
        /// </summary>
        public static RfConnectionInfo Load(string root,bool dev=false)
        {
            return new RfConnectionInfo {
                Host=ConnectionDefaults.Host,
                Port=ConnectionDefaults.LoginPort,
                WorldHost=ConnectionDefaults.Host,
                WorldPort=ConnectionDefaults.WorldPort
            };
        }
    }
}
