/*
 * Builds the product's data folder under the user's local application data, from a fixed vendor
 * folder and product folder.
 */
using System;
using System.IO;

namespace Core.Models
{
    public static class MITEVEXProductConstants
    {
        public static string GetAppDataPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "draveria, Inc", "elneLixDeviceManager");
        }
    }
}
