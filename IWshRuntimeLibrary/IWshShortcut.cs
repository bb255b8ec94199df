/*
 * Declares the COM dispatch interface of a Windows Script Host shortcut, so managed code can read
 * its full path, set its description and target, and write it to disk. TypeIdentifier makes it an
 * embedded interop type, matched to the real COM type through its Guid.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{

  [ComImport(), Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
  [TypeIdentifier]
  [DefaultMember("FullName")]
  public interface IWshShortcut
  {
    /// <summary>
    /// DispId 0 is the default dispatch member, which matches DefaultMember above, so the
    /// shortcut's default value is its full path.
    /// </summary>
    [DispId(0)]
    string FullName
    {
      [return: MarshalAs(UnmanagedType.BStr)]
      [DispId(0)]
      [MethodImpl(MethodImplOptions.InternalCall)] get;
    }

    #region IWshShortcut Members

    [DispId(1001)]
    string Description
    {
      [DispId(1001)]
      [return: MarshalAs(UnmanagedType.BStr)]
      [MethodImpl(MethodImplOptions.InternalCall)] get;
      [DispId(1001)]
      [param: In]
      [param: MarshalAs(UnmanagedType.BStr)]
      [MethodImpl(MethodImplOptions.InternalCall)] set;
    }

    [DispId(1005)]
    string TargetPath
    {
      [DispId(1005)]
      [return: MarshalAs(UnmanagedType.BStr)]
      [MethodImpl(MethodImplOptions.InternalCall)] get;
      [DispId(1005)]
      [param: In]
      [param: MarshalAs(UnmanagedType.BStr)]
      [MethodImpl(MethodImplOptions.InternalCall)] set;
    }

    /// <summary>
    /// Changes made through the Description and TargetPath setters reach the shortcut file when
    /// Save is called.
    /// </summary>
    [DispId(2001)]
    [MethodImpl(MethodImplOptions.InternalCall)]
    void Save();
    #endregion
  }

}
