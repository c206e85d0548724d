/*
 * Declares a callback that takes two uint codes and two raw pointers, and returns a uint.
 */
using System;

namespace CabinetFile
{
    public delegate uint PSP_FILE_CALLBACK(uint context, uint notification, IntPtr param1, IntPtr param2);

}
