/*
 * Converts add-to-store options into the native add_param_t: _Fill clears the flag word and
 * certificate pointer, and _Free releases any identifier block stored in mycert.
 */
using System;
using CYRIBEX.Crypto.Elroro.Interop;

namespace CYRIBEX.Crypto.Elroro
{
  // Параметры добавления сертификата в хранилище.
  public class AddParameters
  {
    #region Internal methods for interop with native code

    internal bool _Fill(out VcertInterop.add_param_t param)
    {
      param.flag = 0;
      param.mycert = IntPtr.Zero;
      return true;
    }

    internal static void _Free(ref VcertInterop.add_param_t param)
    {
      CertificateId._Free(param.mycert);
    }
    #endregion
  }

}
