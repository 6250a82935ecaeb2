using System;
using System.IO;
using System.Linq;
using Zenvivio.Diagnostics.Properties;

namespace Product
{
    internal static class SKU
    {
        /// <summary>
        /// True only when skuconfig.ini in the program's folder holds the line SKU=Premium.
        /// </summary>
        public static bool IsPremiumBuildSku
        {
            get
            {
                var skuConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Resources.SkuConfigFileName);
                return File.Exists(skuConfigFile) && File.ReadLines(skuConfigFile).Contains("SKU=Premium");
            }
        }
    }
}
