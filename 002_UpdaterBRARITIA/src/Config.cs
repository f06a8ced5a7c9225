/*
 * Config.json deserializes into these types: a daily update time, plus each product's id,
 * installed version, folder and optional stop and start commands.
 */
using System;
using System.Collections.Generic;

namespace UpdaterBRARITIA
{
    class Config
    {
        public DateTime update_time;
        public List<Apps> apps;
        public Config() { }
        /// <summary>
        /// The copy shares the same apps list instance; it does not clone it.
        /// </summary>
        public Config(Config config)
        {           
            apps = config.apps;
            update_time = config.update_time;
        }
    }

    class Apps
    {
        public int id;
        public string version;
        public string path;
        public string start_command;
        public string stop_command;        
    }


}
