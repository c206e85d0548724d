/*
 * Column name constants for user defaults, internal and so visible only inside this assembly.
 */
using System;

namespace Talberen.Central.Components
{
    internal struct UserDefaultsColumns
    {
        public const string Type = "Type";
        public const string ParentLibTitle = "ParentLibTitle";
        public const string ParentLibId = "ParentLibId";
    }
}
