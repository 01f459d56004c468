/*
 * Turns decryption options into the native decrypt_param_t. Only the NoCache flag is mapped, and
 * neither _Fill overload reads Pkcs7.
 */
using System;
using CYRIBEX.Crypto.Elroro.Interop;

namespace CYRIBEX.Crypto.Elroro
{
  // Decryption parameters
  public class DecryptParameters
  {
    public DecryptParameters()
    {
      Flags = DecryptFlags.NoFlag;
      Pkcs7 = false;
    }
    
    /// <summary>
    /// Pkcs7 flag
    /// </summary>
    public bool Pkcs7 { get; set; }

    /// <summary>
    /// Gets or sets flags for decryption.
    /// </summary>
    public DecryptFlags Flags { get; set; }
    
    #region Internal methods for interop with native code

    internal bool _Fill(out VcertInterop.decrypt_param_t param)
    {
      param.flag = 0;
      if ((Flags & DecryptFlags.NoCache) != 0)
        param.flag |= VcertInterop.FLAG_DECRYPT_NOCACHE;

      // info stays 0 here, so no information items are requested; the other overload can ask for
      // them.
      param.info = 0;
      // mycert stays zero, so _Free finds nothing to release unless a caller stores an identifier
      // block there.
      param.mycert = IntPtr.Zero;

      return true;
    }

    internal bool _Fill(out VcertInterop.decrypt_param_t param, bool needInfo)
    {
      param.flag = 0;
      if ((Flags & DecryptFlags.NoCache) != 0)
      {
        param.flag |= VcertInterop.FLAG_DECRYPT_NOCACHE;
      }

      // FIELD_ALL requests every information item.
      param.info = needInfo ? (uint)VcertInterop.FIELD_ALL : 0u;

      param.mycert = IntPtr.Zero;

      return true;
    }

    internal static void _Free(ref VcertInterop.decrypt_param_t param)
    {
      CertificateId._Free(param.mycert);
    }
    #endregion
  }
}
