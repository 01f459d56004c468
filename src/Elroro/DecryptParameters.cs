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
        param.flag |= 2;

      param.info = 0;
      param.mycert = IntPtr.Zero;

      return true;
    }

    internal bool _Fill(out VcertInterop.decrypt_param_t param, bool needInfo)
    {
      param.flag = 0;
      if ((Flags & DecryptFlags.NoCache) != 0)
      {
        param.flag |= 2;
      }

      // 524287 is 0x7FFFF, all nineteen low bits set, which requests every information item.
      param.info = needInfo ? 524287u : 0u;

      param.mycert = IntPtr.Zero;

      return true;
    }

    internal static void _Free(ref VcertInterop.decrypt_param_t param)
    {
      // mycert is always IntPtr.Zero after _Fill, so this is a no-op unless it is set elsewhere.
      CertificateId._Free(param.mycert);
    }
    #endregion
  }
}
