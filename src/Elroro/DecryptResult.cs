using CYRIBEX.Crypto.Elroro.Interop;

namespace CYRIBEX.Crypto.Elroro
{
  // Результат дешифрования
  public class DecryptResult
  {
    #region Public interface

    /// <summary>
    /// Gets attached sender certificate.
    /// </summary>
    public Certificate SenderCertificate { get; private set; }
    #endregion

    #region Constructors

    internal DecryptResult() {}
    
    /// <summary>
    /// Initializes a new instance from external native structures.
    /// </summary>
    internal DecryptResult(ref VcertInterop.decrypt_result_t dr)
      : this()
    {
      // A sender structure with no fields set yields an empty Certificate instead of null, so
      // SenderCertificate is never null once built from native data.
      this.SenderCertificate = dr.sender.fields != 0 ? new Certificate(dr.sender) : new Certificate();
    }
    #endregion
  }
}
