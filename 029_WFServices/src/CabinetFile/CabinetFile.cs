/*
 * Declares action flags, file-operation results and a callback delegate, all with unsigned values,
 * for iterating or extracting cabinet files.
 */
using System;
using Microsoft.Win32;

namespace CabinetFile
{
    public enum SetupIterateCabinetAction : uint
    {
        Iterate = 0x00000000,
        Extract = 0x00000001,
    }

    public enum FILEOP : uint
    {
        FILEOP_ABORT = 0,
        FILEOP_DOIT = 1,
        FILEOP_SKIP = 2
    }

    public delegate uint PSP_FILE_CALLBACK(uint context, uint notification, IntPtr param1, IntPtr param2);
}
