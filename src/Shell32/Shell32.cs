/*
 * Declares the dispatch-only Shell automation interfaces that FileTagReader needs, matched to the
 * Shell's own types by GUID through TypeIdentifier type equivalence. The reader creates a Shell,
 * opens a directory with NameSpace to get a Folder, finds a file in it with ParseName, casts that
 * item to FolderItem2 to read named properties through ExtendedProperty, and asks the Folder for
 * column display text with GetDetailsOf. Each call goes through IDispatch using the DispId on the
 * member.
 */
namespace Shell32
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Late-bound declaration of the Shell automation object; FileTagReader only opens folders
    /// through it.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    [Guid("D8F015C0-C278-11CE-A49E-444553540000")]
    public interface Shell
    {
       /// <summary>
       /// Returns null for a folder the Shell cannot open.
       /// </summary>
       [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
       [DispId(0x60020002)]
       [return: MarshalAs(UnmanagedType.Interface)]
       Folder NameSpace([In, MarshalAs(UnmanagedType.Struct)] object vDir);
    }

    /// <summary>
    /// Folder for one opened directory; FileTagReader uses it to look up files by name and to read
    /// column text for them.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("Title")]
    [TypeIdentifier]
    [Guid("BBCBDE60-C3FF-11CE-8350-444553540000")]
    public interface Folder
    {
       /// <summary>
       /// Default member with DispId 0.
       /// </summary>
       [DispId(0)]
       string Title
       {
           [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
           [DispId(0)]
           [return: MarshalAs(UnmanagedType.BStr)]
           get;
       }

       /// <summary>
       /// Takes a bare file name relative to this folder, not a full path, which is why
       /// FileTagReader passes Path.GetFileName.
       /// </summary>
       [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
       [DispId(0x60020005)]
       [return: MarshalAs(UnmanagedType.Interface)]
       FolderItem ParseName([In, MarshalAs(UnmanagedType.BStr)] string bName);

       /// <summary>
       /// vItem is marshalled as a VARIANT, so a FolderItem object can be passed; iColumn is the
       /// column index, taken by FileTagReader from FileTagCodes.
       /// </summary>
       [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
       [return: MarshalAs(UnmanagedType.BStr)]
       [DispId(0x60020009)]
       string GetDetailsOf([In, MarshalAs(UnmanagedType.Struct)] object vItem, [In]int iColumn);
    }

    /// <summary>
    /// Base item interface; FileTagReader casts the ParseName result on to FolderItem2.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("Name")]
    [TypeIdentifier]
    [Guid("FAC32C80-CBE4-11CE-8350-444553540000")]
    public interface FolderItem
    {
       [DispId(0)]
       string Name
       {
           [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
           [DispId(0)]
           [return: MarshalAs(UnmanagedType.BStr)]
           get;
           [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
           [DispId(0)]
           [param: In, MarshalAs(UnmanagedType.BStr)]
           set;
       }
    }

    /// <summary>
    /// Derived item interface that adds ExtendedProperty.
    /// </summary>
    [ComImport]
    [DefaultMember("Name")]
    [Guid("EDC817AA-92B8-11D1-B075-00C04FC33AA5")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface FolderItem2 : FolderItem
    {
       /// <summary>
       /// Redeclared with new so the member appears on FolderItem2 itself under the same DispId 0.
       /// </summary>
       [DispId(0)]
       new string Name
       {
           [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
           [DispId(0)]
           [return: MarshalAs(UnmanagedType.BStr)]
           get;
           [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
           [DispId(0)]
           [param: In, MarshalAs(UnmanagedType.BStr)]
           set;
       }

       /// <summary>
       /// Takes a property name such as "System.Keywords" and returns its VARIANT value as object;
       /// FileTagReader converts it through dynamic to string[], int? or string.
       /// </summary>
       [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
       [return: MarshalAs(UnmanagedType.Struct)]
       [DispId(0x60030001)]
       object ExtendedProperty([In, MarshalAs(UnmanagedType.BStr)] string bstrPropName);
    }
}
