/*
 * Maps export options onto the native export_param_t flag word; _Free releases any identifier
 * block stored in mycert.
 */
using System;
using CYRIBEX.Crypto.Elroro.Interop;

namespace CYRIBEX.Crypto.Elroro
{
  // Параметры экпорта сертификата
  public class ExportParameters
  {
    public ExportParameters(ExportObjectType type)
    {
      this.Type = type;
      ShowUI = false;
      UseDER = false;
      BackupKey = false;
    }

    public bool UseDER { get; set; }
    public bool BackupKey { get; set; }

    /// <summary>
    /// Gets export requested object type.
    /// </summary>
    public ExportObjectType Type { get; set; }

    /// <summary>
    /// Gets or sets value that indicates to show UI for user during exporting.
    /// </summary>
    public bool ShowUI { get; set; }

    #region Internal methods for interop with native code

    internal bool _Fill(out VcertInterop.export_param_t param)
    {
      param.flag = 0;
      param.mycert = IntPtr.Zero;

      // Only NewRequest and RevocationRequest are accepted. Any other Type makes _Fill return
      // false before ShowUI, UseDER or BackupKey are applied.
      switch (Type)
      {
        case ExportObjectType.NewRequest:
          param.flag |= VcertInterop.FLAG_EXPORT_NEWREQUEST;
          break;
        case ExportObjectType.RevocationRequest:
          param.flag |= VcertInterop.FLAG_EXPORT_REVREQUEST;
          break;
        default:
          return false;
      }
      // The three optional flags are OR'd on top of the object type flag, so they can be combined
      // freely.
      if (ShowUI)
        param.flag |= VcertInterop.FLAG_EXPORT_UI;
      if (UseDER)
        param.flag |= VcertInterop.FLAG_EXPORT_ASN1;
      if (BackupKey)
        param.flag |= VcertInterop.FLAG_EXPORT_BACKUPKEY;

      param.mycert = IntPtr.Zero;
      return true;
    }

    internal static void _Free(ref VcertInterop.export_param_t param)
    {
      CertificateId._Free(param.mycert);
    }
    #endregion
  }
}
