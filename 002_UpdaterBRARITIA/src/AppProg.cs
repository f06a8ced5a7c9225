/*
 * Shape of an app-manifest.json, which Update reads to match a product folder.
 */
using System.Collections.Generic;

namespace UpdaterBRARITIA
{
    class AppProg
    {
        public int id;
        public string name;
        public string bin;
        public List<string> ignore;
    }
}
