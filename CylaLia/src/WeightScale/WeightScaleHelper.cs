/*
 * Finds weight scale plugins and creates one instance of each. GetAllControlers drives the flow:
 * GetWeightScaleAssembleys loads every DLL from a "WeightScaleLib" folder, then GetControlers
 * picks the classes derived directly from WeightScale in each assembly, and Initialize constructs
 * each one. Failures in one DLL or one class are logged and skipped, so the result holds only the
 * scales that could be built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;


namespace Cylalia.WeightScale
{
    using CylaLia.ProcessForce.WeightScaleBase;

    public class WeightScaleHelper
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
       
        /// <summary>
        /// Looks for "WeightScaleLib" under the current working directory first, and otherwise next
        /// to the entry assembly's main module. If neither folder exists it returns an empty list.
        /// A DLL that fails to load is logged and skipped, so one bad file does not stop the others
        /// from loading.
        /// </summary>
        public static List<Assembly> GetWeightScaleAssembleys()
        {            
            var pluginRoot = Path.Combine(Environment.CurrentDirectory, "WeightScaleLib");
            var assemblyList = new List<Assembly>();
            if (!Directory.Exists(pluginRoot))
            { 
                pluginRoot = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().GetModules()[0].FullyQualifiedName), "WeightScaleLib");
                if (!Directory.Exists(pluginRoot))
                {
                    return new List<Assembly>();
                }
                assemblyList = new List<Assembly>();
                // Same loading loop as the else branch below, run on the fallback folder.
                foreach (var item in (Directory.GetFiles(pluginRoot, "*.dll")))
                {
                    try
                    {
                        var assembly = LoadAssembly(item);
                        if (assembly != null)
                            assemblyList.Add(assembly);
                    }
                    catch (Exception ex)
                    {
                        logger.Log(NLog.LogLevel.Error, ex.Message, ex);
                    }
                }
            }
            else
            {
                foreach (var item in (Directory.GetFiles(pluginRoot, "*.dll")))
                {
                    try
                    {
                        var assembly = LoadAssembly(item);
                        if (assembly != null)
                            assemblyList.Add(assembly);
                    }
                    catch (Exception ex)
                    {
                        logger.Log(NLog.LogLevel.Error, ex.Message, ex);
                    }
                }
            }
            return assemblyList;
        }

        /// <summary>
        /// Throws FileNotFoundException for a missing path. The callers in this file catch it and
        /// log it. Assembly.LoadFile loads the file by its exact path.
        /// </summary>
        internal static Assembly LoadAssembly(string path)
        {
            if (!File.Exists(path))
            {
                logger.Log(NLog.LogLevel.Error, string.Format("Load Assembly Error (File Not Found)", path));
                throw new FileNotFoundException("File Not Found", path);
            }
            
            return Assembly.LoadFile(path);
        }

        internal static List<WeightScale> GetControlers(Assembly pluginAssembly)
        {
            var result = new List<WeightScale>();
            // Only classes whose immediate base type is WeightScale match. A class that derives
            // from another WeightScale subclass is not picked up.
            foreach (var item in pluginAssembly.GetTypes().Where(p => p.IsClass 
                                                                      && p.BaseType.IsEquivalentTo(typeof(WeightScale))))
            {                
                // Initialize gives null for a class it cannot create, which is left out.
                var scale = Initialize(item);
                if (scale != null)
                    result.Add(scale);
            }
            return result;
        }

        public static WeightScale Initialize(Type item)
        {
            // A type without WeightScaleInfoAttribute (searched with inherit set to true) returns
            // null without being constructed.
            var attributes = item.GetCustomAttributes(typeof(WeightScaleInfoAttribute), true);
            if (attributes != null && attributes.Length > 0)
            {
                // GetConstructor returns null when there is no public parameterless constructor.
                // The Invoke call then throws inside the try block, so such a type is logged and
                // returns null, as does an abstract class.
                var initializer = item.GetConstructor(new Type[] { });

                try
                {
                    WeightScale pi = initializer.Invoke(new object[] { }) as WeightScale;
                    // Only the first matching attribute is kept.
                    pi.WeightScaleInfoAttribute = attributes[0] as WeightScaleInfoAttribute;
                    
                    pi.WeightScaleInfo = new WeightScaleInfo();
                    return pi;
                }
                catch (Exception ex)
                {
                    logger.Log(NLog.LogLevel.Error, $"Custom Constructor for Type {item.FullName} failed ", ex);
                }
            }
            return null;
        }

        /// <summary>
        /// An exception that escapes the per-file handling, such as one thrown by GetTypes while
        /// scanning an assembly, discards every scale found so far and yields an empty list.
        /// </summary>
        public static List<WeightScale> GetAllControlers()
        {
            try
            {
                List<WeightScale> result = new List<WeightScale>();
                var assemblies = GetWeightScaleAssembleys();
                foreach (var item in assemblies)
                {
                    var newPlugIns = GetControlers(item);
                    result.AddRange(newPlugIns);
                }
                return result;
            }
            catch (Exception ex)
            {
                logger.Log(NLog.LogLevel.Error, "Get All Controlers Failse ", ex);
                return new List<WeightScale>();
            }
        }
    }
}
