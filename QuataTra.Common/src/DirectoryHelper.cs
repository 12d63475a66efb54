/*
 * Returns the folder holding the executing assembly's file, taken from Assembly.Location.
 */
using System;
using System.IO;
using System.Reflection;

namespace QuataTra.Common
{
    public class DirectoryHelper
    {
        public static String GetApplicationDirectory()
        {
            string filePath = Assembly.GetExecutingAssembly().Location;
            return Path.GetDirectoryName(filePath);
        }
    }
}
