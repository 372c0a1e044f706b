using System;

namespace sylarex
{
    class SharedObjectInfo
    {
        public String fullPath;
        public String fileName;
        public DateTime LastAccessTime;

        public SharedObjectInfo(String path, String file, DateTime latime)
        {
            this.fullPath = path;
            this.fileName = file;
            this.LastAccessTime = latime;
        }
    }
}
