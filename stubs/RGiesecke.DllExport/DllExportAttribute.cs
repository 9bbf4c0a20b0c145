// Stand-in for the DllExport attribute of the UnmanagedExports package, which no registry here serves.
// It only marks a method and keeps the name it is exported under; it makes no native exports.
using System;
using System.Runtime.InteropServices;

namespace RGiesecke.DllExport
{
    [AttributeUsage(AttributeTargets.Method)]
    public class DllExportAttribute : Attribute
    {
        public DllExportAttribute(CallingConvention callingConvention)
        {
            CallingConvention = callingConvention;
        }

        public DllExportAttribute(string exportName)
        {
            ExportName = exportName;
        }

        public string ExportName { get; private set; }

        public CallingConvention CallingConvention { get; set; }
    }
}
