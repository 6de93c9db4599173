/*
 * Holds process-wide security and text settings in static fields, plus per-instance charset state,
 * error slots and a lock object for each provider object. The static constructor fills the CR/LF
 * byte arrays and detects Mono. On Mono it also sets UsePlatformSecurityApi from the Windows
 * check. Instances record the first exception under SyncRoot and rethrow it through
 * ThrowAndClearErrors. ApplyConfig maps configuration property names onto the static settings or
 * the instance Status, either reading or writing each one.
 */
using System;
namespace Asn1Codec
{

  internal class SecurityProviderBase : IDisposable
  {
    /// <summary>
    /// These static settings are shared by every instance, so a change made through one object's
    /// ApplyConfig affects all of them.
    /// </summary>
    protected internal static bool AllowWeakAlgorithms = true;

    protected internal static bool AllowWeakMacs = true;

    protected internal static int RngAlgorithm = 1;

    protected static bool RunningOnMono = false;
    public static byte[] EmptyBytes = new byte[0];
    public static char[] EmptyChars = new char[0];
    public static byte[] CarriageReturn = new byte[1];
    public static byte[] LineFeed = new byte[1];
    public static byte[] CrLfBytes = new byte[2];
    public static byte[] DoubleCrLfBytes = new byte[4];
    public static string NewLine;
    public static byte[] NewLineBytes;
    public static string BackslashString;
    public static bool UsePlatformSecurityApi = true;
    public static bool UseFipsCompliantApi = false;

    public bool IsInitialized = false;
    protected internal MailCharsetCodec Status = new MailCharsetCodec(false);
    protected internal ErrorCodeException LastError;
    protected internal ErrorCodeException PendingError;
    protected internal bool IsDisposed;
    protected internal object SyncRoot;
    protected internal int StateFlags;

    public static bool IsRunningOnMono()
    {
      return RunningOnMono;
    }

    public static bool IsMonoNonWindows()
    {
      return RunningOnMono && !IsWindowsPlatform();
    }

    public static bool IsWindowsPlatform()
    {
      // Any of the four Windows platform IDs counts as Windows; every other platform, such as Unix
      // or MacOSX, returns false.
      if(Environment.OSVersion.Platform != PlatformID.Win32NT && Environment.OSVersion.Platform != PlatformID.Win32S
              && Environment.OSVersion.Platform != PlatformID.Win32Windows && Environment.OSVersion.Platform != PlatformID.WinCE)
      {
        return false;
      }
      else
      {
        return true;
      }
    }

    public static void SetUsePlatformSecurityApi(bool a)
    {
      string c;
      if(a)
      {
        c = "The 'UsePlatformSecurityAPI' functionality is unavailable in current platform.";
        // Only enabling is checked: on Mono outside Windows, true throws error 702 and leaves the
        // flag unchanged, while false is always accepted.
        if(IsRunningOnMono() && !IsWindowsPlatform())
          throw new ErrorCodeException(702, c);
      }
      UsePlatformSecurityApi = a;
    }

    static SecurityProviderBase()
    {
      CarriageReturn[0] = (byte)13;
      LineFeed[0] = (byte)10;
      CrLfBytes[0] = (byte)13;
      CrLfBytes[1] = (byte)10;
      DoubleCrLfBytes[0] = (byte)13;
      DoubleCrLfBytes[1] = (byte)10;
      DoubleCrLfBytes[2] = (byte)13;
      DoubleCrLfBytes[3] = (byte)10;
      NewLine = "\r\n";
      NewLineBytes = TextUtil.kP(NewLine);
      BackslashString = "\\";

      try
      {
        // Any exception from this call is swallowed, so the static constructor continues to the
        // Mono check.
        System.Configuration.ConfigurationSettings.GetConfig("");
      }
      catch(Exception) { }
      try
      {
        if(System.Type.GetType("Mono.Runtime") != null)
        {
          RunningOnMono = true;
          // On Mono the platform API stays enabled only on Windows, which matches the guard in
          // SetUsePlatformSecurityApi.
          UsePlatformSecurityApi = IsWindowsPlatform();
        }
      }
      catch(TypeLoadException) { }
    }

    public void SetFlagBit(bool a)
    {
      // Only bit 0 is touched; other bits set through SetStateFlags are kept.
      if(a) StateFlags |= 0x1; else StateFlags &= ~0x1;
    }

    public void SetStateFlags(int a)
    {
      StateFlags = a;
    }

    public bool HasPendingState()
    {
      // True when any state bit is set or the platform security API is off.
      return StateFlags != 0 || !UsePlatformSecurityApi;
    }

    protected internal SecurityProviderBase(object a)
    {
      // The null check runs first, so construction fails with error 202 before any charset state
      // is set. Both calls are virtual, so overrides run before a derived constructor body.
      this.SetSyncRoot(a);
      SetStateValue(GetMultiByteFlag());
    }

    ~SecurityProviderBase()
    {
      try
      {
        // Exceptions from Dispose are discarded here, so a failing ReleaseResources cannot escape
        // the finalizer thread.
        Dispose();
      }
      catch
      {
      }
    }

    public void Dispose()
    {
      try
      {
        // The first call passes true and later calls pass false. IsDisposed is set in the finally
        // block even if release throws, so a second Dispose never passes true again.
        ReleaseResources(!IsDisposed);
      }
      finally
      {
        IsDisposed = true;
        GC.SuppressFinalize(this);
      }
    }

    public virtual void ReleaseResources(bool a) { }

    public object GetSyncRoot()
    {
      return SyncRoot;
    }

    public virtual void SetSyncRoot(object a)
    {

      if(a == null)
      {
        throw new ErrorCodeException(202, "Synchronization object cannot be null.");
      }
      SyncRoot = a;
    }

    protected internal virtual int GetMultiByteFlag()
    {

      // Returns 1 only when TextUtil.b() reports code page 932; this becomes the initial Status
      // mode through SetStateValue.
      if(TextUtil.b().CodePage == 932)
      {
        return 1;
      }
      else
      {
        return 0;
      }
    }

    public virtual void ApplyOption(bool a) { }

    public virtual bool CanReuse()
    {
      return false;
    }

    public virtual void SetStateValue(int a)
    {
      Status.ApplyMode(a);
    }

    public virtual int GetStateCode()
    {
      return Status.GetMode();
    }

    public virtual void SetStateMessage(string a)
    {
      Status.ParseFullName(a);
    }

    public virtual string GetStateMessage()
    {
      return Status.BuildFullName();
    }

    public virtual void RecordException(Exception a)
    {
      lock(SyncRoot)
      {
        // A null argument clears the recorded error rather than storing anything.
        if(a == null)
        {
          LastError = null;
          return;
        }

        // Only the first error is kept until cleared; later ones are dropped.
        // Non-ErrorCodeException values are wrapped so callers always get an ErrorCodeException.
        if(LastError == null)
        {
          LastError = (a is ErrorCodeException) ? (ErrorCodeException)a : new ErrorCodeException(a);
        }
      }
    }

    protected internal ErrorCodeException GetLastError()
    {
      return LastError;
    }

    protected internal void ThrowAndClearErrors()
    {
      lock(SyncRoot)
      {
        if(LastError != null)
        {
          try
          {
            // The finally block clears LastError as the throw leaves, so each error is raised
            // once. PendingError is reached only when LastError was null, and a second call is
            // then needed to raise it.
            throw LastError;
          }
          finally
          {
            LastError = null;
          }
        }


        if(PendingError != null)
        {
          try
          {
            throw PendingError;
          }
          finally
          {
            PendingError = null;
          }
        }
      }
    }

    protected internal virtual string ApplyConfig(ConfigReader a)
    {
      // Each branch has two modes: when a.a() is true it returns the current value as a string
      // without changing it, otherwise it applies the new value and falls through to return "".
      if(a.Y("UsePlatformSecurityAPI"))
      {
        if(a.a())
        {
          return "" + UsePlatformSecurityApi;
        }

        SetUsePlatformSecurityApi(a.M());
      }
      else if(a.Y("UseInternalSecurityAPI") || a.Y("UseManagedSecurityAPI"))
      {
        if(a.a())
        {
          return "" + !UsePlatformSecurityApi;
        }

        SetUsePlatformSecurityApi(!a.M());
      }
      else if(a.Y("UseFIPSCompliantAPI"))
      {
        if(a.a())
        {
          return "" + UseFipsCompliantApi;
        }

        UseFipsCompliantApi = a.M();
        // The static flag and the crypto provider's FIPS mode are updated together so they stay in
        // step.
        CryptoProvider.SetFipsMode(UseFipsCompliantApi);
      }
      else if(a.Y("CryptoProvider"))
      {
        if(a.a())
        {
          return CryptoProvider.GetDefaultProvider().GetProviderName();
        }
        CryptoProvider.SetDefaultProvider(a.N());
      }
      else if(a.Y("charset") || a.Y("encoding"))
      {
        if(a.a())
        {
          return this.GetStateMessage();
        }

        this.SetStateMessage(a.G());
      }
      else if(a.Y("charsetmode"))
      {
        if(a.a())
        {
          return "" + this.GetStateCode();
        }

        SetStateValue(a.Y());
      }
      else if(a.Y("AllowWeakAlgorithms"))
      {
        if(a.a())
        {
          return "" + AllowWeakAlgorithms;
        }

        AllowWeakAlgorithms = a.M();
      }
      else if(a.Y("PadOaepWithZeros"))
      {
        if(a.a())
        {
          return "" + AllowWeakMacs;
        }

        AllowWeakMacs = a.M();
      }
      else if(a.Y("RNGAlgorithm"))
      {
        if(a.a())
        {
          return "" + RngAlgorithm;
        }

        RngAlgorithm = a.Y();
      }
      else
      {
        // Unmatched names throw error 202 with the name from a.j(), so a misspelt property is
        // reported rather than ignored.
        throw new ErrorCodeException(202, "Unknown config property name \"" + a.j() + "\".");
      }
      return "";
    }

    public string ApplyConfigString(string a)
    {
      return ApplyConfig(new ConfigReader(a));
    }

    public virtual void ReportError(ErrorCodeException a)
    {
      if(a != null)
      {
        FireError(a.GetErrorCode(), a.GetDescription());
      }
      else
      {
        // A null error is reported as code 0 with the text "OK".
        FireError(0, "OK");
      }
    }

    public virtual void FireError(int a, string c) { }

    public int GetLength(string a)
    {
      return a.Length;
    }

    public virtual int CompareOrdinal(string a, string c)
    {
      return string.Compare(a, c, StringComparison.Ordinal);
    }

    public virtual int CompareIgnoreCase(string a, string c)
    {
      // Both strings are lowered with the invariant culture before the ordinal compare, so results
      // do not depend on the current locale.
      return this.CompareOrdinal(a.ToLower(System.Globalization.CultureInfo.InvariantCulture), c.ToLower(System.Globalization.CultureInfo.InvariantCulture));
    }

    public virtual int ComparePrefixIgnoreCase(string a, string c, int f)
    {
      // Each length is clamped to f. For lengths 6 and 2 with f = 3, i is 3 and j is 2, so a
      // shorter string is never indexed past its end.
      int i = Math.Min(a.Length, f);
      int j = Math.Min(c.Length, f);
      return this.CompareOrdinal(TextUtil.l(a.ToLower(System.Globalization.CultureInfo.InvariantCulture), 0, i), TextUtil.l(c.ToLower(System.Globalization.CultureInfo.InvariantCulture), 0, j));
    }

    public virtual int ComparePrefix(string a, string c, int f)
    {
      int i = Math.Min(a.Length, f);
      int j = Math.Min(c.Length, f);
      return this.CompareOrdinal(TextUtil.l(a, 0, i), TextUtil.l(c, 0, j));
    }

    public int ParseInt(string a)
    {

      int c, f;

      // Null or empty input returns 0 instead of throwing.
      if(a == null || a.Length == 0) return 0;

      c = 0;
      f = 0;

      // A leading sign is skipped so that the digit scan starts after it.
      if('-' == a[0]) c++; else if('+' == a[0]) c++;
      f = c;

      // f stops at the first non-digit. For "-42abc", c is 1 and f ends at 3.
      while(f < a.Length && a[f] >= '0' && a[f] <= '9')
      {
        f++;
      }
      try
      {

        // c moves back to 0 for a minus sign so the sign is included in what is parsed, while a
        // plus sign stays excluded. For "-42abc" the call gets 0 and 3.
        if('-' == a[0]) c--;

        return int.Parse(TextUtil.l(a, c, f));
      }
      catch(Exception)
      {
        // Any parse failure, for example digits beyond int range or a lone sign, yields 0.
        return 0;
      }
    }
  }
}
