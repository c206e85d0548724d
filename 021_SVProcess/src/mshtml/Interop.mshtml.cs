/*
 * Declares COM interfaces for a few HTML DOM members, reached through IDispatch at the given
 * DispIds. TypeIdentifier marks each one for type equivalence with the same GUID, so only the
 * members listed here can be called.
 */
#pragma warning disable 1591

namespace mshtml
{
    using System.Runtime.InteropServices;
    using System;
    
    
    [ComImport()]
    [Guid("332C4425-26CB-11D0-B483-00C04FD90119")]
    [TypeIdentifier()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDocument2 : mshtml.IHTMLDocument
    {
        
        mshtml.IHTMLElement body
        {
            [DispId(1004)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
    
    [ComImport()]
    [Guid("3050F1FF-98B5-11CF-BB82-00AA00BDCE0B")]
    [TypeIdentifier()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLElement
    {
        
        mshtml.IHTMLStyle style
        {
            [DispId(-2147418038)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
    
    [ComImport()]
    [Guid("3050F4A2-98B5-11CF-BB82-00AA00BDCE0B")]
    [TypeIdentifier()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLStyle2
    {
        
        /// <summary>
        /// overflowX and overflowY are read and written as BSTR strings, each property using one
        /// DispId for both get and set.
        /// </summary>
        string overflowX
        {
            [DispId(-2147412973)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(-2147412973)]
            [param: MarshalAs(UnmanagedType.BStr)]
            [param: In()]
            set;
        }
        
        string overflowY
        {
            [DispId(-2147412972)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(-2147412972)]
            [param: MarshalAs(UnmanagedType.BStr)]
            [param: In()]
            set;
        }
    }
}

#pragma warning restore 1591
