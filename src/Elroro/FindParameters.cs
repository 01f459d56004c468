/*
 * Holds certificate search options, namely a set of FindFlags and a template Certificate, and
 * converts them into a native find_param_t. _Fill must run before the native search. _Free must
 * run after it, to release the template structure and any certificate id left in mycert.
 */
using System;
using CYRIBEX.Crypto.Elroro.Interop;
using NLog;

namespace CYRIBEX.Crypto.Elroro {
  public class FindParameters {
    public FindParameters() {
      Flags = FindFlags.NoFlag;
      template = new Certificate();
    }//Constructor

    public   FindFlags Flags { get; set; }

    private Certificate template;
    public Certificate Template {
      get { return template; }
      set {
        if (value == null) throw new ArgumentNullException(nameof(value));
        template = value;
      }
    }//Template
        
    #region INTERNAL API
    /// <summary>
    /// Each FindFlags bit maps to one native flag bit, so NoFlag yields 0. mycert starts as
    /// IntPtr.Zero so that _Free can tell whether anything was stored there.
    /// </summary>
    internal void _Fill(ref VcertInterop.find_param_t param) {
      param.mycert = IntPtr.Zero;
      param.flag = 0;
      if ((Flags & FindFlags.FindMy) != 0) param.flag |= VcertInterop.FLAG_FIND_MY;
      if ((Flags & FindFlags.FindRemote) != 0) param.flag |= VcertInterop.FLAG_FIND_REMOTE;
      if ((Flags & FindFlags.FindSelectUi) != 0) param.flag |= VcertInterop.FLAG_FIND_SELECTUI;
      if ((Flags & FindFlags.NoTimeCheck) != 0) param.flag |= VcertInterop.FLAG_FIND_NOTIMECHECK;
      if ((Flags & FindFlags.NoVerify) != 0) param.flag |= VcertInterop.FLAG_FIND_NOVERIFY;
      if ((Flags & FindFlags.NoCache) != 0) param.flag |= VcertInterop.FLAG_FIND_NOCACHE;

      param.certTemplate = new VcertInterop.certificate_t();
      try {
        this.template._Fill(ref param.certTemplate);
      } catch (ArgumentException e) {
        throw new ArgumentException("specified parameter is invalid", nameof(param), e);
      }//catch
      param.info = (uint)VcertInterop.FIELD_ALL;
    }//_Fill

    internal static void _Free(ref VcertInterop.find_param_t param) {
      // The template is freed only when its fields value is nonzero. mycert is zeroed after
      // freeing, so a second call skips it.
      if (param.certTemplate.fields != 0) {
        Certificate._Free(ref param.certTemplate);
      }//if
      if (param.mycert == IntPtr.Zero) return;
      CertificateId._Free(param.mycert);
      param.mycert = IntPtr.Zero;
    }//_Free
    #endregion 
  }//FindParameters
}//namespace CYRIBEX.Crypto.Elroro
