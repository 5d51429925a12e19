/*
 * Picks the client folder: an existing chosen directory wins; otherwise the nearest folder at or
 * above the application root that holds R3Engine.ini.
 */
using System;
using System.IO;

namespace TelteMex
{
    public static class ClientFolder
    {
        public static string ForSettings(string appRoot,string selected)
        {
            if(!string.IsNullOrWhiteSpace(selected)&&Directory.Exists(selected)) return Path.GetFullPath(selected);
            string current=Path.GetFullPath(appRoot);
            // Checks appRoot and at most two parents, never a drive root; from C:\Game\bin\x64 it
            // tests x64, bin, Game, and otherwise returns empty.
            for(int level=0;level<3&&!string.IsNullOrEmpty(current);level++) {
                string normalized=current.TrimEnd('\\');
                if(normalized==Path.GetPathRoot(current).TrimEnd('\\')) break;
                if(File.Exists(Path.Combine(current,"R3Engine.ini"))) { UpdateEngine.NoLinks(current); return current; }
                current=Path.GetDirectoryName(current.TrimEnd('\\'));
            }
            return "";
        }
    }
}
