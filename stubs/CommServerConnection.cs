// Stand-in for the communication server's client library. The real server talks to the devices on
// a workstation's networks; this one serves, for any host name, the network written in network.txt
// (one line a node: its path, then its properties, split by '|') and the EDS files beside it.
using System;
using System.Collections.Generic;
using System.IO;

namespace CommServer
{
    public class CommServerConnection
    {
        private string folder;
        private Dictionary<string, Dictionary<string, string>> nodes = new Dictionary<string, Dictionary<string, string>>();
        private List<string> paths = new List<string>();

        /// <summary>
        /// The data is found through CodeBase, because xunit shadow-copies the assembly without it.
        /// </summary>
        public CommServerConnection(string hostname)
        {
            folder = Path.GetDirectoryName(new Uri(typeof(CommServerConnection).Assembly.CodeBase).LocalPath);
            foreach (string line in File.ReadAllLines(Path.Combine(folder, "network.txt")))
            {
                string[] fields = line.Split('|');
                Dictionary<string, string> properties = new Dictionary<string, string>();
                for (int i = 1; i < fields.Length; i++)
                {
                    int equals = fields[i].IndexOf('=');
                    properties[fields[i].Substring(0, equals)] = fields[i].Substring(equals + 1);
                }
                nodes[fields[0]] = properties;
                paths.Add(fields[0]);
            }
        }

        /// <summary>
        /// The names of the nodes right under path, in the file's order; "" is the top level.
        /// </summary>
        public List<string> Browse(string path)
        {
            List<string> names = new List<string>();
            foreach (string child in paths)
            {
                int slash = child.LastIndexOf('\\');
                if ((slash < 0 ? "" : child.Substring(0, slash)) == path)
                    names.Add(child.Substring(slash + 1));
            }
            return names;
        }

        /// <summary>
        /// Null when there is no node at path.
        /// </summary>
        public Dictionary<string, string> GetProperties(string path)
        {
            Dictionary<string, string> properties;
            return nodes.TryGetValue(path, out properties) ? properties : null;
        }

        /// <summary>
        /// Null when the device has no EDS file.
        /// </summary>
        public string GetEdsText(string path)
        {
            Dictionary<string, string> properties = GetProperties(path);
            string file;
            if (properties == null || !properties.TryGetValue("EdsFile", out file))
                return null;
            return File.ReadAllText(Path.Combine(folder, file));
        }

        /// <summary>
        /// Once closed, the connection reaches no node.
        /// </summary>
        public void Close()
        {
            nodes.Clear();
            paths.Clear();
        }
    }
}
