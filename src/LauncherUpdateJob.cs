/*
 * Holds the data of one launcher update job as public fields, with no behaviour.
 */
using System.Web.Script.Serialization;

namespace TelteMex
{
    public sealed class LauncherUpdateJob
    {
        public string Root; public string OldHash; public string NewHash;
        public string Account; public string Secret; public long Size;
        public long Created; public int Parent; public ushort World;
    }
}
