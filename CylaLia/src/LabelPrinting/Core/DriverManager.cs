using CylaLia.LabelPrinting.Drivers;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CylaLia.LabelPrinting.Core
{
    /// <summary>
    /// Finds the label drivers in the Drivers folder beside the program; used as a singleton.
    /// </summary>
    public class DriverManager
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public string DriversPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Drivers"); }
        }

        /// <summary>
        /// File names of the drivers, without ".dll".
        /// </summary>
        public List<string> GetDriverNames()
        {
            if (!Directory.Exists(DriversPath))
            {
                logger.Warn("No drivers folder " + DriversPath);
                return new List<string>();
            }
            return Directory.GetFiles(DriversPath, "*.dll").Select(Path.GetFileNameWithoutExtension).ToList();
        }

        /// <summary>
        /// Loads the file from the Drivers folder and creates its IDriver; null when there is none.
        /// </summary>
        public IDriver GetDriverFromFilename(string fileName)
        {
            try
            {
                var path = Path.Combine(DriversPath, fileName);
                if (!File.Exists(path))
                {
                    logger.Error("Driver file not found " + path);
                    return null;
                }
                var driverType = Assembly.LoadFrom(path).GetTypes().FirstOrDefault(t => t.IsClass && !t.IsAbstract && typeof(IDriver).IsAssignableFrom(t));
                return driverType == null ? null : (IDriver)Activator.CreateInstance(driverType);
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
                throw;
            }
        }
    }
}
