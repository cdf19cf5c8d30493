/*
 * Loads a processor plug-in class from an assembly file by reflection, and releases it again
 * later. Load failures come back as CommonReturnCode values, not exceptions. Unload disposes the
 * instance when it implements IDisposable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HSUtils;
using NLog;

namespace HSSmartCardProcessor
{
    public static class HSSCardProcessorPluginUtilities
    {
        /// <summary>
        /// Loads the plug-in assembly (a relative path is taken from the application's base directory)
        /// and creates its class with (uniqueID, settings).
        /// </summary>
        public static CommonReturnCode LoadProcessorPlugin(string dllPath, string uniqueID, string className,
                                                           Dictionary<string, string> settings, out ISCardProcessorPlugin outPlugin)
        {
            outPlugin = null;
            // A blank path or class name is rejected before any file access, and outPlugin stays
            // null.
            if (string.IsNullOrWhiteSpace(dllPath) || string.IsNullOrWhiteSpace(className))
                return CommonReturnCode.InvalidArgument;
            // A relative path such as plugins/x.dll becomes BaseDirectory/plugins/x.dll, whatever
            // the current working directory is.
            string fullPath = Path.IsPathRooted(dllPath) ? dllPath : Path.Combine(AppContext.BaseDirectory, dllPath);
            if (!File.Exists(fullPath))
                return CommonReturnCode.NOT_FOUND;
            try
            {
                // Because throwOnError is true, a missing class throws instead of giving a null
                // type, so it ends in the catch below as NOT_AVAILABLE.
                Type pluginType = Assembly.LoadFrom(fullPath).GetType(className, true);
                outPlugin = Activator.CreateInstance(pluginType, uniqueID, settings) as ISCardProcessorPlugin;
                // If the class loads but does not implement ISCardProcessorPlugin, the as cast
                // gives null and the result is NOT_RECOGNISED.
                return outPlugin != null ? CommonReturnCode.NoError : CommonReturnCode.NOT_RECOGNISED;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error("Failed to load processor plugin '" + className + "' from '" + fullPath + "': " + ex.Message);
                return CommonReturnCode.NOT_AVAILABLE;
            }
        }

        /// <summary>
        /// Releases the plug-in and clears the reference.
        /// </summary>
        public static CommonReturnCode UnLoadProcessorPlugin(ref ISCardProcessorPlugin plugin)
        {
            (plugin as IDisposable)?.Dispose();
            plugin = null;
            return CommonReturnCode.NoError;
        }
    }
}
