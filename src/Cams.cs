/*
 * Enumerates video capture devices through DirectShow COM calls and builds the device id string
 * the streaming software stores for a camera. Scene is a plain holder for items, a dictionary and
 * a counter.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ObtaRio {
 class Cam {
  public string Name, Path;
  public override string ToString() { return Name; }
  /// <summary>
  /// "#" is escaped before ":", so the "#" added by the second replacement is not escaped again.
  /// "A:B" becomes "A#3AB", which keeps the ":" in ObsId as the only separator between name and
  /// path.
  /// </summary>
  static string Enc(string s) { return s.Replace("#","#22").Replace(":","#3A"); }
  public string ObsId { get { return Enc(Name)+":"+Enc(Path??""); } }
  // capture devices only, the OBS virtual camera would feed itself back in
  public static List<Cam> List() {
   var res = new List<Cam>();
   try {
    Type t = Type.GetTypeFromCLSID(new Guid("62BE5D10-60EB-11d0-BD3B-00A0C911CE86"));
    ICreateDevEnum dev = (ICreateDevEnum)Activator.CreateInstance(t);
    Guid cat = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
    IEnumMoniker en;
    // A non-zero result or a null enumerator means there is nothing to list.
    if (dev.CreateClassEnumerator(ref cat, out en, 0)!=0 || en==null) return res;
    IMoniker[] arr = new IMoniker[1];
    Guid iid = typeof(IPropertyBag).GUID;
    while (en.Next(1, arr, System.IntPtr.Zero)==0) {
     object o; arr[0].BindToStorage(null,null,ref iid,out o);
     IPropertyBag pb = (IPropertyBag)o;
     object fn=null, dp=null;
     pb.Read("FriendlyName",ref fn,System.IntPtr.Zero);
     pb.Read("DevicePath",ref dp,System.IntPtr.Zero);
     string name = fn as string;
     // Unnamed devices are dropped, and a missing DevicePath becomes empty.
     if (!string.IsNullOrEmpty(name) && name.IndexOf("OBS Virtual",StringComparison.OrdinalIgnoreCase)<0)
      res.Add(new Cam{ Name=name, Path=dp as string ?? "" });
     // Each bag and moniker is released per step. Any COM failure ends the scan and returns the
     // devices found so far.
     Marshal.ReleaseComObject(pb);
     Marshal.ReleaseComObject(arr[0]);
    }
   } catch {}
   return res;
  }
 }

 [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
 interface ICreateDevEnum {
  [PreserveSig] int CreateClassEnumerator([In] ref Guid clsidDeviceClass, out IEnumMoniker ppEnumMoniker, [In] int dwFlags);
 }

 [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
 interface IPropertyBag {
  [PreserveSig] int Read([In, MarshalAs(UnmanagedType.LPWStr)] string pszPropName, [In, Out, MarshalAs(UnmanagedType.Struct)] ref object pVar, [In] IntPtr pErrorLog);
 }

 class Scene {
  public List<object> Items = new List<object>();
  public Dictionary<string,object> D;
  public int Counter;
 }
}
