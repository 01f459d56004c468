/*
 * Collects encryption options and receiver certificates and marshals them into the native
 * encrypt_param_t. _Fill maps the flags and writes each receiver as a certificate_t into one
 * contiguous unmanaged array. _Free destroys every element and frees the array, so it must follow
 * each _Fill. Receivers exposes the live list, so certificates added through it skip AddReceiver's
 * checks; _Fill checks them again.
 */
using System;
using System.Runtime.InteropServices;
using CYRIBEX.Crypto.Elroro.Interop;
using System.Collections.Generic;

namespace CYRIBEX.Crypto.Elroro
{
  // Encryption parameters
  public class EncryptParameters
  {
    private readonly List<Certificate> receivers = new List<Certificate>();
    
    public EncryptParameters()
    {
      Flags = EncryptFlags.NoFlag;
      Pkcs7 = false;
    }

    /// <summary>
    /// Pkcs7 flag
    /// </summary>
    public bool Pkcs7 { get; set; }
    
    /// <summary>
    /// Gets or sets flags for encryption.
    /// </summary>
    public EncryptFlags Flags { get; set; }

    /// <summary>
    /// Gets receivers for encryption.
    /// </summary>
    public System.Collections.Generic.ICollection<Certificate> Receivers
    {
      get { return this.receivers; }
    }

    public void AddReceiver(Certificate certificate)
    {
      if (certificate == null) throw new ArgumentNullException("certificate");
      if (certificate._CalculateFields() == 0) throw new ArgumentException("Certificate is empty", "certificate");

      this.receivers.Add(certificate);
    }

    public void AddReceivers(IList<Certificate> certificates)
    {
      if (certificates == null) throw new ArgumentNullException("certificates");
      // Individual certificates are not checked here; empty ones are rejected later by _Fill.
      if (certificates.Count <= 0) throw new ArgumentException("Count of receivers cannot be 0", "certificates");

      this.receivers.AddRange(certificates);
    }

    #region Internal methods for interop with native code


    internal bool _Fill(ref VcertInterop.encrypt_param_t param)
    {
      param.mycert = IntPtr.Zero;

      param.flag = 0;
      if (Pkcs7)
      {
        param.flag |= VcertInterop.FLAG_PKCS7;
      }
      if ((Flags & EncryptFlags.EncryptRemote) != 0)
      {
        param.flag |= VcertInterop.FLAG_ENCRYPT_REMOTE;
      }
      if ((Flags & EncryptFlags.EncryptSelectUi) != 0)
      {
        param.flag |= VcertInterop.FLAG_ENCRYPT_SELECTUI;
      }
      if ((Flags & EncryptFlags.NoCache) != 0)
      {
        param.flag |= VcertInterop.FLAG_ENCRYPT_NOCACHE;
      }

      // The flags are already set when an empty receiver list makes this return false without
      // allocating.
      if (receivers.Count <= 0)
        return false;

      param.receiverNum = receivers.Count;

      int size = Marshal.SizeOf(typeof(VcertInterop.certificate_t));
      // One HGlobal block holds receivers.Count structures back to back. With 3 receivers of size
      // S, they start at offsets 0, S and 2S.
      param.receivers = Marshal.AllocHGlobal(receivers.Count * size);

      IntPtr ptr = param.receivers;
      foreach(var cert in this.receivers)
      {
        VcertInterop.certificate_t ci = new VcertInterop.certificate_t();
        try
        {
          cert._Fill(ref ci);
        }
        catch (ArgumentException e)
        {
          throw new ArgumentException("specified receiver certificate is invalid", "Receivers", e);
        }
        if (ci.fields == 0)
        {
          throw new ArgumentException("one or more fields should be specified in receiver certificate", "Receivers");
        }

        // fDeleteOld is false because the block is fresh and uninitialised.
        Marshal.StructureToPtr(ci, ptr, false);
        ptr += size;
      }


      return true;
    }

    internal static void _Free(ref VcertInterop.encrypt_param_t param)
    {
      if (param.receivers != IntPtr.Zero)
      {
        int size = Marshal.SizeOf(typeof(VcertInterop.certificate_t));
        IntPtr ptr = param.receivers;
        for (int i = 0; i < param.receiverNum; i++)
        {
          // Releases memory held by each marshalled certificate_t before the block itself is
          // freed.
          Marshal.DestroyStructure(ptr, typeof(VcertInterop.certificate_t));
          ptr += size;
        }
        Marshal.FreeHGlobal(param.receivers);
      }

      CertificateId._Free(param.mycert);
    }
    #endregion
  }
}
