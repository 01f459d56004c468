using System;
using System.Text;
using CYRIBEX.Crypto.Elroro.Interop;

namespace CYRIBEX.Crypto.Elroro
{
  // Представление атрибутов расширенного использования сертификата
  public class ExtendedKeyUsage
  {
    public ExtendedKeyUsage(ExtendedKeyUsage eku)
    {
      if (eku == null)
        throw new ArgumentNullException("eku");

      Oid = eku.Oid;
    }

    public ExtendedKeyUsage(string oid)
    {
      if (oid == null)
        throw new ArgumentNullException("oid");

      Oid = oid;
    }

    internal ExtendedKeyUsage(VcertInterop.extkeyusage_t eku)
    {
      Oid = eku.oid;
    }

    /// <summary>
    /// Gets or sets Oid.
    /// </summary>
    public string Oid { get; set; }

    #region Internal methods for interop with native code

    internal bool _Fill(ref VcertInterop.extkeyusage_t eku)
    {
      eku.oid = Oid;
      return true;
    }

    #endregion

    #region Equality members

    /// <summary>
    /// Indicates whether two instances are equal.
    /// </summary>
    public override bool Equals(object obj)
    {
      // Equality is decided only by the Oid string, so it is case-sensitive and ordinal.
      if (obj == null)
        return false;

      // If parameter is an extended key usage then compare equality by Oid
      ExtendedKeyUsage eku = obj as ExtendedKeyUsage;
      if (eku != null)
      {
        return Oid == eku.Oid;
      }

      return false;
    }

    /// <summary>
    /// Returns hash code for instance.
    /// </summary>
    public override int GetHashCode()
    {
      // Throws if Oid is null, which is possible because the setter and the native constructor do
      // not check it.
      return Oid.GetHashCode();
    }
    #endregion

    /// <summary>
    /// Displays name and Oid of key usage.
    /// </summary>
    public override string ToString()
    {
      StringBuilder text = new StringBuilder();
      switch (Oid)
      {
        // The first six cases are the standard extended key usage identifiers under
        // 1.3.6.1.5.5.7.3.
        case "1.3.6.1.5.5.7.3.1":
          text.Append("Server Authentication");
          break;
        case "1.3.6.1.5.5.7.3.2":
          text.Append("Client Authentication");
          break;
        case "1.3.6.1.5.5.7.3.3":
          text.Append("Code Signing");
          break;
        case "1.3.6.1.5.5.7.3.4":
          text.Append("Email Protection");
          break;
        case "1.3.6.1.5.5.7.3.8":
          text.Append("Time Stamping");
          break;
        case "1.3.6.1.5.5.7.3.9":
          text.Append("OCSP Signing");
          break;

        case "1.3.6.1.4.1.5147.11.1.9999": // Тестовый электронный документооборот
          text.Append("Тестовый электронный документооборот");
          break;

        case "1.3.6.1.4.1.5147.11.1.1": // Электронный документооборот нерыночных подразделений ММВБ
          text.Append("Электронный документооборот нерыночных подразделений ММВБ");
          break;

        case "1.3.6.1.4.1.5147.11.1.2": // Электронный документооборот рынка государственных ценных бумаг ММВБ
          text.Append("Электронный документооборот рынка государственных ценных бумаг ММВБ");
          break;

        case "1.3.6.1.4.1.5147.11.1.3": // Электронный документооборот фондового рынка ММВБ
          text.Append("Электронный документооборот фондового рынка ММВБ");
          break;

        default:
          text.Append("unknown");
          break;
      }

      // The result always ends with a line break, and unknown identifiers read as "unknown (oid)".
      text.AppendFormat(" ({0}){1}", Oid, Environment.NewLine);

      return text.ToString();
    }
  }
}
