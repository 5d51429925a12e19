using System;

namespace TelteMex
{
    public sealed class RfWorld
    {
        public string Name;
        public ushort Index;
        /// <summary>
        /// List controls show Name as the item text.
        /// </summary>
        public override string ToString() { return Name; }
    }

    public sealed class RfConnectionInfo
    {
        public string Host="203.0.113.7";
        public int Port=10001;
        /// <summary>
        /// A directly created instance has an empty WorldHost; Load sets it to the server host.
        /// </summary>
        public string WorldHost="";
        public ushort WorldPort=27780;
        public string Nation="RU";

        public static RfConnectionInfo Load(string root,bool dev=false)
        {
            return new RfConnectionInfo {
                Host="203.0.113.7",
                Port=10001,
                WorldHost="203.0.113.7",
                WorldPort=27780
            };
        }
    }
}
